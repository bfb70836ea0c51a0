/*
 * Stand-in for the school's canteen API: catalogue, students and staff, card look-ups, wallets,
 * checkout, sales and voids, catalogue management, bulk import, image upload and the invoice
 * reader, all under api/canteen. Refusals are {"error": "..."} in Turkish.
 */
using System.Globalization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using static SchoolServerStub.StubServer;

namespace SchoolServerStub;

internal static class CanteenRoutes
{
    private static readonly string[] PaymentTypes = ["Wallet", "Cash", "Card"];

    public static void Map(WebApplication app, StubState s)
    {
        var api = app.MapGroup("/api/canteen");
        MapCatalogue(api, s);
        MapWallets(api, s);
        MapSales(api, s);
        MapManagement(api, s);
    }

    private static object ProductDto(StubProduct p) =>
        new { p.Id, p.CategoryId, p.Name, p.Barcode, p.Price, p.StockQuantity, p.ImageUrl, p.IsActive };

    private static object AdminProductDto(StubState s, StubProduct p) => new
    {
        p.Id, p.CategoryId, CategoryName = s.Categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? "",
        p.Name, p.Barcode, p.Price, p.CostPrice, p.StockQuantity, p.LowStockThreshold, p.ImageUrl, p.IsActive
    };

    private static object StudentDto(StubStudent x) =>
        new { x.Id, x.FirstName, x.LastName, x.FullName, x.StudentNumber, x.Classroom, x.CardUid, x.Balance };

    private static object StaffDto(StubStaff x) => new
    {
        x.Id, x.FullName, DisplayName = StaffName(x),
        x.SourceType, x.Category, x.SubDetail, x.CardUid, x.Balance
    };

    private static string StaffName(StubStaff x) => string.IsNullOrWhiteSpace(x.DisplayName) ? x.FullName : x.DisplayName;

    private static string? OrNull(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static bool SameText(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture) + " ₺";

    private static StubStaff? FindStaff(StubState s, string? sourceType, Guid id) =>
        s.Staff.FirstOrDefault(x => x.Id == id && SameText(x.SourceType, sourceType));

    private static StubCategory EnsureCategory(StubState s, string name)
    {
        if (s.Categories.FirstOrDefault(c => SameText(c.Name, name)) is { } found) return found;
        var category = new StubCategory { Id = Guid.NewGuid(), Name = name.Trim(), DisplayOrder = s.Categories.Count + 1 };
        s.Categories.Add(category);
        return category;
    }

    private static void MapCatalogue(RouteGroupBuilder api, StubState s)
    {
        api.MapGet("/categories", () => s.Categories.OrderBy(c => c.DisplayOrder).ToList());
        api.MapGet("/products", () => s.Products.Select(ProductDto).ToList());
        api.MapGet("/students", () => s.Students.Select(StudentDto).ToList());
        api.MapGet("/staff", () => s.Staff.Select(StaffDto).ToList());
        api.MapGet("/students/by-card/{uid}", (string uid) => s.Students.FirstOrDefault(x => SameText(x.CardUid, uid)) is { } x
            ? Results.Ok(StudentDto(x)) : Error("Bu kart bir öğrenciye tanımlı değil.", 404));
        api.MapGet("/staff/by-card/{uid}", (string uid) => s.Staff.FirstOrDefault(x => SameText(x.CardUid, uid)) is { } x
            ? Results.Ok(StaffDto(x)) : Error("Bu kart bir personele tanımlı değil.", 404));
    }

    private static void MapWallets(RouteGroupBuilder api, StubState s)
    {
        api.MapGet("/wallets/{studentId:guid}", (Guid studentId) => s.Students.FirstOrDefault(x => x.Id == studentId) is { } x
            ? Results.Ok(new { x.Balance, x.RestrictedProducts, x.DailyLimit, RemainingToday = s.RemainingToday(x) })
            : Error("Öğrenci bulunamadı.", 404));

        api.MapGet("/staff-wallets/{sourceType}/{staffId:guid}", (string sourceType, Guid staffId) =>
            FindStaff(s, sourceType, staffId) is { } x ? Results.Ok(new { x.Balance }) : Error("Personel bulunamadı.", 404));

        api.MapPost("/wallets/{studentId:guid}/deposit", (Guid studentId, WalletRequest req) =>
        {
            var key = req.IsOfflineSync && !string.IsNullOrWhiteSpace(req.OfflineClientId) ? "deposit:" + req.OfflineClientId : null;
            if (key is not null && s.ResultsByClientId.TryGetValue(key, out var first)) return Results.Ok(first);
            if (req.Amount <= 0) return Error("Tutar sıfırdan büyük olmalı.");
            if (s.Students.FirstOrDefault(x => x.Id == studentId) is not { } x) return Error("Öğrenci bulunamadı.", 404);
            x.Balance += req.Amount;
            var result = new { NewBalance = x.Balance };
            if (key is not null) s.ResultsByClientId[key] = result;
            return Results.Ok(result);
        }).RequirePermission("canteen:balance:topup");

        api.MapPost("/wallets/{studentId:guid}/deduct", (Guid studentId, WalletRequest req) =>
        {
            if (req.Amount <= 0) return Error("Tutar sıfırdan büyük olmalı.");
            if (s.Students.FirstOrDefault(x => x.Id == studentId) is not { } x) return Error("Öğrenci bulunamadı.", 404);
            if (x.Balance < req.Amount) return Error($"Yetersiz bakiye. Bakiye: {Money(x.Balance)}.");
            x.Balance -= req.Amount;
            return Results.Ok(new { NewBalance = x.Balance });
        }).RequirePermission("canteen:balance:deduct");

        api.MapPost("/staff-wallets/{sourceType}/{staffId:guid}/change", (string sourceType, Guid staffId, WalletRequest req, HttpContext ctx) =>
        {
            if (Deny(ctx, req.IsDeduct ? "canteen:balance:deduct" : "canteen:balance:topup") is { } denied) return denied;
            if (req.Amount <= 0) return Error("Tutar sıfırdan büyük olmalı.");
            if (FindStaff(s, sourceType, staffId) is not { } x) return Error("Personel bulunamadı.", 404);
            if (req.IsDeduct && x.Balance < req.Amount) return Error($"Yetersiz bakiye. Bakiye: {Money(x.Balance)}.");
            x.Balance += req.IsDeduct ? -req.Amount : req.Amount;
            return Results.Ok(new { NewBalance = x.Balance });
        });
    }

    private static void MapSales(RouteGroupBuilder api, StubState s)
    {
        api.MapPost("/sales", (CheckoutRequest req, HttpContext ctx) => Checkout(s, req, CurrentUser(ctx).Username));
        api.MapGet("/sales", () => s.Sales.OrderByDescending(x => x.CreatedAt).ToList()).RequirePermission("canteen:sales:read");

        // A void gives a wallet sale's amount back to its wallet and the items back to stock.
        api.MapPost("/sales/{id:guid}/void", (Guid id, VoidRequest req, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(req.Reason)) return Error("İptal nedeni yazılmalı.");
            if (s.Sales.FirstOrDefault(x => x.Id == id) is not { } sale) return Error("Satış bulunamadı.", 404);
            if (sale.IsVoided) return Error("Bu satış zaten iptal edilmiş.");
            if (sale.WalletStudent is { } student) student.Balance += sale.TotalAmount;
            if (sale.WalletStaff is { } staff) staff.Balance += sale.TotalAmount;
            foreach (var item in sale.Items)
            {
                if (s.Products.FirstOrDefault(p => p.Id == item.ProductId) is { } product) product.StockQuantity += item.Quantity;
            }

            sale.IsVoided = true;
            sale.VoidedAt = DateTime.UtcNow;
            sale.VoidedBy = CurrentUser(ctx).Username;
            sale.VoidReason = req.Reason.Trim();
            return Results.Ok(sale);
        }).RequirePermission("canteen:sales:read");
    }

    /// <summary>
    /// Prices come from the server's catalogue; a repeated client id, sent online or from the offline
    /// queue, returns its first answer.
    /// </summary>
    private static IResult Checkout(StubState s, CheckoutRequest req, string cashier)
    {
        var key = !string.IsNullOrWhiteSpace(req.OfflineClientId) ? "sale:" + req.OfflineClientId : null;
        if (key is not null && s.ResultsByClientId.TryGetValue(key, out var first)) return Results.Ok(first);

        var paymentType = PaymentTypes.FirstOrDefault(t => SameText(t, req.PaymentType));
        if (paymentType is null) return Error("Geçersiz ödeme türü.");
        if (req.Items is not { Count: > 0 }) return Error("Sepet boş.");

        var lines = new List<(StubProduct Product, int Quantity)>();
        foreach (var item in req.Items)
        {
            var product = s.Products.FirstOrDefault(p => p.Id == item.ProductId);
            if (product is null) return Error("Sepetteki bir ürün bulunamadı.");
            if (!product.IsActive) return Error($"{product.Name} satışta değil.");
            if (item.Quantity <= 0) return Error($"{product.Name} için miktar sıfırdan büyük olmalı.");
            lines.Add((product, item.Quantity));
        }

        var total = lines.Sum(l => l.Product.Price * l.Quantity);
        StubStudent? student = null;
        StubStaff? staff = null;
        if (req.StudentId is { } studentId && studentId != Guid.Empty)
        {
            student = s.Students.FirstOrDefault(x => x.Id == studentId);
            // Restrictions are only a warning: the till asks the cashier, who may sell anyway.
            if (student is null) return Error("Öğrenci bulunamadı.");
        }
        else if (req.StaffId is { } staffId && staffId != Guid.Empty && !string.IsNullOrWhiteSpace(req.StaffType))
        {
            staff = FindStaff(s, req.StaffType, staffId);
            if (staff is null) return Error("Personel bulunamadı.");
        }

        var payByWallet = paymentType == "Wallet";
        if (payByWallet)
        {
            if (student is null && staff is null) return Error("Cüzdan ile ödeme için öğrenci ya da personel seçilmeli.");
            var balance = student?.Balance ?? staff!.Balance;
            if (balance < total) return Error($"Yetersiz bakiye. Bakiye: {Money(balance)}, tutar: {Money(total)}.");
            if (student is not null && s.RemainingToday(student) is { } remaining && total > remaining)
            {
                return Error($"Günlük harcama limiti aşılıyor. Bugün kalan: {Money(remaining)}.");
            }

            if (student is not null) student.Balance -= total;
            else staff!.Balance -= total;
        }

        foreach (var (product, quantity) in lines) product.StockQuantity -= quantity;

        var sale = new StubSale
        {
            Id = Guid.NewGuid(),
            ReceiptNumber = s.NextReceiptNumber(),
            CustomerDisplayName = student?.FullName ?? (staff is null ? null : StaffName(staff))
                ?? (string.IsNullOrWhiteSpace(req.StudentName) ? "Misafir" : req.StudentName.Trim()),
            TotalAmount = total,
            PaymentType = paymentType,
            CreatedAt = req.IsOfflineSync && req.OfflineOccurredAt is { } at ? at.ToUniversalTime() : DateTime.UtcNow,
            CreatedBy = cashier,
            Items = lines.Select(l => new StubSaleItem
            {
                ProductId = l.Product.Id, ProductName = l.Product.Name, Quantity = l.Quantity,
                UnitPrice = l.Product.Price, TotalPrice = l.Product.Price * l.Quantity
            }).ToList(),
            WalletStudent = payByWallet ? student : null,
            WalletStaff = payByWallet ? staff : null
        };
        s.Sales.Add(sale);

        var result = new { SaleId = sale.Id, sale.ReceiptNumber, sale.TotalAmount };
        if (key is not null) s.ResultsByClientId[key] = result;
        return Results.Ok(result);
    }

    /// <summary>Null when the body was applied to the product; otherwise the refusal.</summary>
    private static IResult? ApplyProduct(StubState s, StubProduct p, ProductBody req)
    {
        if (string.IsNullOrWhiteSpace(req.Name)) return Error("Ürün adı gerekli.");
        if (req.Price <= 0) return Error("Satış fiyatı sıfırdan büyük olmalı.");
        if (req.CostPrice < 0 || req.StockQuantity < 0) return Error("Maliyet ve stok eksi olamaz.");
        Guid? categoryId = null;
        if (req.CategoryId is { } id && id != Guid.Empty)
        {
            if (s.Categories.All(c => c.Id != id)) return Error("Kategori bulunamadı.");
            categoryId = id;
        }
        else if (!string.IsNullOrWhiteSpace(req.CategoryName))
        {
            categoryId = EnsureCategory(s, req.CategoryName).Id;
        }

        (p.Name, p.Price, p.CostPrice, p.StockQuantity, p.LowStockThreshold) = (req.Name.Trim(), req.Price, req.CostPrice, req.StockQuantity, req.LowStockThreshold);
        (p.Barcode, p.ImageUrl, p.IsActive, p.CategoryId) = (OrNull(req.Barcode), OrNull(req.ImageUrl), req.IsActive, categoryId);
        return null;
    }

    private static void MapManagement(RouteGroupBuilder api, StubState s)
    {
        const string productsWrite = "canteen:products:write", categoriesWrite = "canteen:categories:write";

        api.MapGet("/admin/products", () => s.Products.Select(p => AdminProductDto(s, p)).ToList());

        api.MapPost("/admin/products", (ProductBody req) =>
        {
            var p = new StubProduct { Id = Guid.NewGuid() };
            if (ApplyProduct(s, p, req) is { } refused) return refused;
            s.Products.Add(p);
            return Results.Ok(AdminProductDto(s, p));
        }).RequirePermission(productsWrite);

        api.MapPut("/admin/products/{id:guid}", (Guid id, ProductBody req) =>
            s.Products.FirstOrDefault(x => x.Id == id) is not { } p ? Error("Ürün bulunamadı.", 404)
            : ApplyProduct(s, p, req) ?? Results.Ok(AdminProductDto(s, p))).RequirePermission(productsWrite);

        api.MapPost("/admin/products/{id:guid}/stock", (Guid id, StockRequest req) =>
        {
            if (s.Products.FirstOrDefault(x => x.Id == id) is not { } p) return Error("Ürün bulunamadı.", 404);
            if (p.StockQuantity + req.Quantity < 0) return Error($"Stok sıfırın altına düşemez (mevcut: {p.StockQuantity}).");
            p.StockQuantity += req.Quantity;
            return Results.Ok(AdminProductDto(s, p));
        }).RequirePermission(productsWrite);

        api.MapPost("/categories", (CategoryUpsert req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Error("Kategori adı gerekli.");
            var c = new StubCategory { Id = Guid.NewGuid(), Name = req.Name.Trim(), DisplayOrder = req.DisplayOrder, Icon = req.Icon, IsActive = req.IsActive };
            s.Categories.Add(c);
            return Results.Ok(c);
        }).RequirePermission(categoriesWrite);

        api.MapPut("/categories/{id:guid}", (Guid id, CategoryUpsert req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Error("Kategori adı gerekli.");
            if (s.Categories.FirstOrDefault(x => x.Id == id) is not { } c) return Error("Kategori bulunamadı.", 404);
            (c.Name, c.DisplayOrder, c.Icon, c.IsActive) = (req.Name.Trim(), req.DisplayOrder, req.Icon, req.IsActive);
            return Results.Ok(c);
        }).RequirePermission(categoriesWrite);

        // A row matches by barcode, else by name: stock is added, the price changes only when asked.
        api.MapPost("/products/bulk-import", (List<ProductBody> rows) =>
        {
            int created = 0, updated = 0, skipped = 0;
            foreach (var row in rows)
            {
                var barcode = OrNull(row.Barcode);
                var p = s.Products.FirstOrDefault(x => barcode is not null && x.Barcode == barcode) ?? s.Products.FirstOrDefault(x => SameText(x.Name, row.Name));
                if (string.IsNullOrWhiteSpace(row.Name) || row.Price <= 0)
                {
                    skipped++;
                }
                else if (p is not null)
                {
                    p.StockQuantity += row.StockQuantity;
                    if (row.ApplyPriceUpdate) (p.Price, p.CostPrice) = (row.Price, row.CostPrice);
                    updated++;
                }
                else if (ApplyProduct(s, p = new StubProduct { Id = Guid.NewGuid() }, row) is null)
                {
                    s.Products.Add(p);
                    created++;
                }
                else
                {
                    skipped++;
                }
            }

            return new { created, updated, skipped };
        }).RequirePermission(productsWrite);

        api.MapPost("/products/images", async (HttpRequest request) =>
        {
            if (await UploadedFile(request) is not { } file) return Error("Yüklenecek dosya bulunamadı.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName).ToLowerInvariant();
            s.Images[name] = (buffer.ToArray(), string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType);
            return Results.Ok(new { url = $"{request.Scheme}://{request.Host}/uploads/{name}" });
        }).RequirePermission(productsWrite);

        // No OCR engine runs here, so images are refused: a PDF's text (or a text file) is read instead,
        // one "name;category;barcode;price;cost;stock" line per product.
        api.MapPost("/invoice-ocr", async (HttpRequest request) =>
        {
            if (await UploadedFile(request) is not { } file) return Error("Yüklenecek dosya bulunamadı.");
            var items = new List<object>();
            var warnings = new List<string>();
            if (file.ContentType.StartsWith("image/"))
            {
                warnings.Add("Bu sunucu görsel ya da PDF faturaları okuyamıyor; satırları metin dosyası olarak yükleyin.");
                return Results.Ok(new { items, warnings, errorMessage = warnings[0] });
            }

            string text;
            if (file.ContentType.Contains("pdf"))
            {
                try
                {
                    using var pdf = PdfDocument.Open(file.OpenReadStream());
                    text = string.Join('\n', pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
                }
                catch (Exception)
                {
                    return Results.Ok(new { items, warnings, errorMessage = "PDF dosyası okunamadı." });
                }
            }
            else
            {
                text = await new StreamReader(file.OpenReadStream()).ReadToEndAsync();
            }

            var lines = text.Split('\n');
            var inv = CultureInfo.InvariantCulture;
            for (var i = 0; i < lines.Length; i++)
            {
                var fields = lines[i].Split(';').Select(x => x.Trim()).ToArray();
                if (fields is [""]) continue;
                if (fields.Length < 6 || fields[0].Length == 0
                    || !decimal.TryParse(fields[3], NumberStyles.Float, inv, out var price)
                    || !decimal.TryParse(fields[4], NumberStyles.Float, inv, out var cost)
                    || !int.TryParse(fields[5], NumberStyles.Integer, inv, out var stock))
                {
                    warnings.Add($"{i + 1}. satır okunamadı: {lines[i].Trim()}");
                    continue;
                }

                items.Add(new { name = fields[0], categoryName = fields[1], barcode = fields[2].Length == 0 ? null : fields[2], price, costPrice = cost, stockQuantity = stock });
            }

            return Results.Ok(new { items, warnings, errorMessage = items.Count == 0 ? "Dosyada okunabilen ürün satırı yok." : null });
        });
    }

    private static async Task<IFormFile?> UploadedFile(HttpRequest request) =>
        request.HasFormContentType && (await request.ReadFormAsync()).Files["file"] is { Length: > 0 } file ? file : null;
}

internal sealed record CheckoutItem(Guid ProductId, int Quantity);

internal sealed record CheckoutRequest(
    string? PaymentType, List<CheckoutItem>? Items, Guid? StudentId, string? StudentName, Guid? StaffId, string? StaffType,
    bool IsOfflineSync, DateTime? OfflineOccurredAt, string? OfflineClientId);

internal sealed record WalletRequest(decimal Amount, bool IsOfflineSync, string? OfflineClientId, bool IsDeduct);

internal sealed record StockRequest(int Quantity);

internal sealed record VoidRequest(string? Reason);

/// <summary>The product upsert body, and a bulk-import row (which adds ApplyPriceUpdate).</summary>
internal sealed record ProductBody(
    string? Name, decimal Price, decimal CostPrice, int StockQuantity, int? LowStockThreshold, string? Barcode, string? ImageUrl,
    Guid? CategoryId, string? CategoryName, bool ApplyPriceUpdate, bool IsActive = true);

internal sealed record CategoryUpsert(string? Name, int DisplayOrder, string? Icon, bool IsActive = true);
