/*
 * The till's API client against the stand-in school server: login and permissions, sales, wallet
 * operations, card look-up, token refresh and expiry, logout and the management calls.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using MitaRix.CanteenPos;
using Xunit;

namespace MitaRix.Tests;

public class TillApiTests : StubServerTest
{
    [Fact]
    public async Task Login_WrongPasswordIsNull_GoodOneGivesSessionWithServerPermissions()
    {
        using var api = new CanteenApiClient(BaseUrl);
        Assert.Null(await api.LoginAsync("kasiyer", "yanlis", Tenant));

        var login = await api.LoginAsync("kasiyer", "kasiyer123", Tenant);
        Assert.NotNull(login);
        api.SetBearerToken(login.AccessToken);
        var me = await api.GetMeAsync();
        var session = CanteenSession.FromLoginResponse(login, Tenant).WithPermissions(me!.Permissions, me.IsSuperAdmin);

        Assert.Equal("kasiyer", session.Username);
        Assert.Equal(State.SchoolId, session.SchoolId);
        Assert.True(session.HasAnyPermission("canteen:balance:topup", "canteen:balance:deduct"));
        Assert.False(session.HasAnyPermission("canteen:products:write", "canteen:sales:read"));
    }

    [Fact]
    public async Task Login_UnreachableServerThrows()
    {
        using var api = new CanteenApiClient("http://127.0.0.1:1");
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => api.LoginAsync("mudur", "mudur123", Tenant));
        Assert.False((await api.PingWithLatencyAsync()).Reachable);
    }

    [Fact]
    public async Task WalletSale_RefusedForLowBalanceAndDailyLimit_AcceptedSaleLowersBalanceAndStock()
    {
        var (api, _) = await LoginAsync();

        var (lowOk, _, lowError) = await api.CompleteSaleAsync(Sale("Wallet", CanId, (AyranId, 1)));
        var (ok, response, _) = await api.CompleteSaleAsync(Sale("Wallet", ElifId, (WaterId, 2)));
        var status = await api.GetWalletStatusAsync(ElifId);
        var (limitOk, _, limitError) = await api.CompleteSaleAsync(Sale("Wallet", ElifId, (ToastId, 1)));
        var (noCustomerOk, _, _) = await api.CompleteSaleAsync(Sale("Wallet", null, (WaterId, 1)));
        var (cashOk, _, _) = await api.CompleteSaleAsync(Sale("Cash", null, (WaterId, 1)));

        Assert.False(lowOk);
        Assert.Contains("bakiye", lowError, StringComparison.OrdinalIgnoreCase);
        Assert.True(ok);
        Assert.Equal(20m, response!.TotalAmount);
        Assert.False(string.IsNullOrWhiteSpace(response.ReceiptNumber));
        Assert.Equal((80m, 50m, 30m), (status!.Balance, status.DailyLimit, status.RemainingToday));
        Assert.Equal(new[] { "Çikolatalı Kek" }, status.RestrictedProducts);
        Assert.False(limitOk);
        Assert.Contains("limit", limitError, StringComparison.OrdinalIgnoreCase);
        Assert.False(noCustomerOk);
        Assert.True(cashOk);
        Assert.Equal(97, State.Products.Single(p => p.Id == WaterId).StockQuantity);
    }

    [Fact]
    public async Task SaleSentOnlineWithClientId_ThenReplayedFromTheQueue_IsBookedOnce()
    {
        var (api, _) = await LoginAsync();
        var sale = Sale("Wallet", ElifId, (WaterId, 2));
        sale.OfflineClientId = Guid.NewGuid().ToString();

        var (ok, first, _) = await api.CompleteSaleAsync(sale);
        sale.IsOfflineSync = true;
        var (replayOk, replayed, _) = await api.CompleteSaleAsync(sale);

        Assert.True(ok && replayOk);
        Assert.Equal(first!.SaleId, replayed!.SaleId);
        Assert.Single(State.Sales);
        Assert.Equal(80m, State.Students.Single(s => s.Id == ElifId).Balance);
    }

    [Fact]
    public async Task Wallet_DepositAndDeduct_WithRefusalsAndStaffChange()
    {
        var (api, _) = await LoginAsync();
        var (cashier, _) = await LoginAsync("kasiyer", "kasiyer123");

        var deposit = await api.DepositToWalletAsync(ElifId, 20m, "Veli yüklemesi");
        var tooMuch = await api.DeductFromWalletAsync(ElifId, 500m, "Düzeltme");
        var deduct = await api.DeductFromWalletAsync(ElifId, 30m, "Düzeltme");
        var notAllowed = await cashier.DeductFromWalletAsync(ElifId, 1m, "Düzeltme");
        var staff = await api.ChangeStaffWalletAsync(ZeynepId, "Teacher", 50m, null, isDeduct: true);

        Assert.Equal((true, 120m), (deposit.Success, deposit.NewBalance));
        Assert.False(tooMuch.Success);
        Assert.NotNull(tooMuch.Error);
        Assert.Equal((true, 90m), (deduct.Success, deduct.NewBalance));
        Assert.False(notAllowed.Success);
        Assert.Equal((true, 150m), (staff.Success, staff.NewBalance));
        Assert.Equal(150m, (await api.GetStaffWalletStatusAsync(ZeynepId, "Teacher"))!.Balance);
    }

    [Fact]
    public async Task CardLookup_FindsStudentAndStaff_UnknownCardIsNull()
    {
        var (api, _) = await LoginAsync();

        var student = await api.GetStudentByCardAsync("04a1b2c3");
        var staff = await api.GetStaffByCardAsync("0A0B0C0D");

        Assert.Equal(("Elif Şahin", "5-A", 100m), (student!.FullName, student.Classroom, student.Balance));
        Assert.Equal(("Zeynep Demir", "Teacher", "Zeynep Demir (Matematik)"), (staff!.FullName, staff.SourceType, staff.DisplayName));
        Assert.Null(await api.GetStudentByCardAsync("FFFFFFFF"));
        Assert.Null(await api.GetStaffByCardAsync("04A1B2C3"));
    }

    [Fact]
    public async Task Logout_EndsTheSessionOnTheServer()
    {
        var (api, _) = await LoginAsync();
        var expired = false;
        api.SessionExpired += () => expired = true;

        await api.LogoutAsync();

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => api.GetMeAsync());
        Assert.True(expired);
    }

    [Fact]
    public async Task Management_ProductCategoryStockAndVoidChangeTheServer()
    {
        var (api, login) = await LoginAsync();

        var (catOk, category, _) = await api.CreateCategoryAsync(new UpsertCanteenCategoryRequestDto { Name = "Meyveler", DisplayOrder = 4 });
        var (createOk, product, _) = await api.CreateProductAsync(new UpsertCanteenProductRequestDto
            { Name = "Elma", Price = 7.5m, StockQuantity = 10, CategoryId = category!.Id, Barcode = "8690000000097" });
        var (updateOk, updated, _) = await api.UpdateProductAsync(product!.Id, new UpsertCanteenProductRequestDto
            { Name = "Yeşil Elma", Price = 8m, StockQuantity = 10, CategoryId = category.Id, IsActive = true });
        var (stockOk, stocked, _) = await api.AdjustProductStockAsync(product.Id, -4);
        var (belowZeroOk, _, _) = await api.AdjustProductStockAsync(product.Id, -100);
        var (_, sale, _) = await api.CompleteSaleAsync(Sale("Wallet", ElifId, (WaterId, 1)));
        var (voidOk, voided, _) = await api.VoidSaleAsync(sale!.SaleId, "Yanlış ürün okutuldu");
        var (againOk, _, _) = await api.VoidSaleAsync(sale.SaleId, "Tekrar");

        Assert.True(catOk && createOk && updateOk && stockOk && voidOk);
        Assert.Contains(await api.GetCategoriesAsync(), c => c.Name == "Meyveler" && c.DisplayOrder == 4);
        var listed = Assert.Single(await api.GetAdminProductsAsync(), p => p.Id == product.Id);
        Assert.Equal(("Yeşil Elma", 8m, 6, "Meyveler"), (listed.Name, listed.Price, listed.StockQuantity, listed.CategoryName));
        Assert.Equal(6, stocked!.StockQuantity);
        Assert.Equal("Yeşil Elma", updated!.Name);
        Assert.False(belowZeroOk);
        Assert.Equal((true, "Yanlış ürün okutuldu", login.Username), (voided!.IsVoided, voided.VoidReason, voided.VoidedBy));
        Assert.False(againOk);
        var listedSale = Assert.Single(await api.GetSalesAsync(), s => s.Id == sale.SaleId);
        Assert.True(listedSale.IsVoided);
        Assert.NotNull(listedSale.VoidedAt);
        Assert.Equal(100m, (await api.GetWalletStatusAsync(ElifId))!.Balance);
    }

    [Fact]
    public async Task Management_CashierWithoutPermissionIsRefused()
    {
        var (cashier, _) = await LoginAsync("kasiyer", "kasiyer123");

        var (ok, _, error) = await cashier.CreateProductAsync(new UpsertCanteenProductRequestDto { Name = "Elma", Price = 7m });

        Assert.False(ok);
        Assert.NotNull(error);
    }

    [Fact]
    public async Task Management_ImportOcrAndImageUploadReachTheServer()
    {
        var (api, _) = await LoginAsync();
        var csv = Path.GetTempFileName();
        File.WriteAllText(csv, "Ürün Adı;Kategori;Barkod;Satış Fiyatı;Maliyet;Stok\nAyran;İçecekler;8690000000028;16;8;5\nKurabiye;Unlu Mamuller;;9;4;12\n", new UTF8Encoding(true));

        var (importOk, report, _) = await api.BulkImportProductsAsync(CanteenCsv.ParseImport(csv, out var errors));
        using var pdf = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
        var page = pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        var font = pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        page.AddText("Meyve Suyu;Icecekler;8690000000103;18.5;11;24", 12, new(50, 700), font);
        page.AddText("Tost;Sandvicler;;25;12;6", 12, new(50, 680), font);
        var (ocrOk, ocr, _) = await api.ParseInvoiceOcrAsync(pdf.Build(), "fatura.pdf", "application/pdf");
        var (imageOk, imageOnly, _) = await api.ParseInvoiceOcrAsync(new byte[] { 0xFF, 0xD8 }, "fatura.jpg", "image/jpeg");
        var (uploadOk, imageUrl, _) = await api.UploadProductImageAsync(new byte[] { 1, 2, 3 }, "elma.png", "image/png");

        Assert.Empty(errors);
        Assert.True(importOk);
        Assert.Equal((1, 1, 0), (report!.Created, report.Updated, report.Skipped));
        var products = await api.GetAdminProductsAsync();
        Assert.Equal((16m, 55), products.Where(p => p.Name == "Ayran").Select(p => (p.Price, p.StockQuantity)).Single());
        Assert.Contains(products, p => p.Name == "Kurabiye" && p.CategoryName == "Unlu Mamuller");
        Assert.True(ocrOk);
        Assert.Equal([("Meyve Suyu", 18.5m, 24), ("Tost", 25m, 6)], ocr!.Items.Select(i => (i.Name, i.Price, i.StockQuantity)));
        Assert.True(imageOk);
        Assert.Empty(imageOnly!.Items);
        Assert.NotNull(imageOnly.ErrorMessage);
        Assert.True(uploadOk);
        using var http = new HttpClient();
        Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(imageUrl));
    }

    [Fact]
    public async Task FoodLookup_PrefersTurkishNameAddsBrandAndMakesImageHttps()
    {
        ConfigService.Save(new AppConfig { FoodDatabaseUrl = BaseUrl });

        var known = await OpenFoodFactsClient.LookupAsync("8690000000035");
        var plain = await OpenFoodFactsClient.LookupAsync("8690000000011");
        var unknown = await OpenFoodFactsClient.LookupAsync("0000000000000");

        Assert.Equal(("Ülker Işık Gofret", "https://images.food.example/8690000000035.jpg"), known);
        Assert.Equal(("Pınar Su 500 ml", null), plain);
        Assert.Equal((null, null), unknown);
    }

    [Fact]
    public async Task CardScanHub_RaisesTheGateReadersScan_DropsOtherSchools()
    {
        var (api, login) = await LoginAsync();
        var scans = new List<string>();
        var received = new TaskCompletionSource<bool>();
        await using var signalR = new CanteenSignalRClient(BaseUrl, api.GetSessionAccessTokenAsync, login.SchoolId);
        signalR.CardScanReceived += uid =>
        {
            lock (scans) scans.Add(uid);
            if (uid == "0A0B0C0D") received.TrySetResult(true);
        };
        await signalR.StartAsync();
        using var gate = new HttpClient { BaseAddress = new Uri(BaseUrl) };

        (await gate.PostAsJsonAsync("api/gate/scan", new { cardUid = "04A1B2C3", schoolId = Guid.NewGuid() })).EnsureSuccessStatusCode();
        (await gate.PostAsJsonAsync("api/gate/scan", new { cardUid = "04D4E5F6" })).EnsureSuccessStatusCode();
        (await gate.PostAsJsonAsync("api/gate/scan", new { cardUid = "0A0B0C0D", schoolId = login.SchoolId })).EnsureSuccessStatusCode();
        await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

        lock (scans) Assert.Equal(new[] { "04D4E5F6", "0A0B0C0D" }, scans);
    }
}

public class TillTokenRefreshTests : StubServerTest
{
    protected override TimeSpan? AccessTokenLifetime => TimeSpan.FromMilliseconds(300);

    [Fact]
    public async Task CardScanHub_StartedAfterTheAccessTokenExpired_StillReceivesScans()
    {
        var (api, login) = await LoginAsync();
        var received = new TaskCompletionSource<string>();
        await Task.Delay(500);
        await using var signalR = new CanteenSignalRClient(BaseUrl, api.GetSessionAccessTokenAsync, login.SchoolId);
        signalR.CardScanReceived += uid => received.TrySetResult(uid);
        await signalR.StartAsync();

        using var gate = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        (await gate.PostAsJsonAsync("api/gate/scan", new { cardUid = "04A1B2C3" })).EnsureSuccessStatusCode();

        Assert.Equal("04A1B2C3", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ExpiredToken_IsRefreshedOnce_ThenARefusedRefreshRaisesSessionExpired()
    {
        var (api, login) = await LoginAsync();
        var refreshed = new List<(string Access, string Refresh)>();
        var expiredCount = 0;
        api.TokenRefreshed += (access, refresh) => refreshed.Add((access, refresh));
        api.SessionExpired += () => expiredCount++;

        await Task.Delay(500);
        var me = await api.GetMeAsync();
        var session = CanteenSession.FromLoginResponse(login, Tenant).WithTokens(refreshed[0].Access, refreshed[0].Refresh);

        Assert.NotNull(me);
        var pair = Assert.Single(refreshed);
        Assert.NotEqual(login.AccessToken, pair.Access);
        Assert.NotEqual(login.RefreshToken, pair.Refresh);
        var handedOut = await api.GetSessionAccessTokenAsync();
        Assert.Equal(refreshed[^1].Access, handedOut);
        Assert.Equal(pair.Refresh, session.RefreshToken);

        api.SetRefreshToken(login.RefreshToken);
        await Task.Delay(500);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => api.GetMeAsync());
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => api.GetMeAsync());
        Assert.Equal(1, expiredCount);
    }
}
