/*
 * The till's management window: one tab per part (products, categories, sales, balance report),
 * each shown only when the session holds that part's permission. The lists come from the server,
 * and every change goes through one of the management dialogs and the API client. After each change
 * the cached categories and products in the local database are refreshed from the server, so the
 * till's re-render of its catalogue when this window closes shows them without waiting for a sync.
 * RunAsync logs and shows any exception and Refused shows a server's refusal, so each handler only
 * lists its own steps.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.Win32;

namespace MitaRix.CanteenPos;

public partial class CanteenManagementWindow : Window
{
    private const string ProductsPermission = "canteen:products:write";
    private const string CategoriesPermission = "canteen:categories:write";
    private const string SalesPermission = "canteen:sales:read";
    private const string BalanceReportPermission = "canteen:balance:report";

    private const string CsvFilter = "CSV dosyası (*.csv)|*.csv";

    private static readonly string[] BalanceReportHeader =
        ["Tür", "Ad Soyad", "Numara / Görev", "Sınıf / Birim", "Bakiye"];

    private readonly CanteenApiClient _api;
    private readonly CanteenPosDb _db;
    /// <summary>The last loaded lists; the CSV exports write these, as shown.</summary>
    private List<CanteenProductAdminDto> _products = new();
    private List<CanteenSaleListItemDto> _sales = new();

    /// <summary>
    /// One sales list row: the sale with its local date, payment label and status as shown.
    /// </summary>
    private sealed record SaleRow(CanteenSaleListItemDto Sale, string Date, string Payment, string Status);

    /// <summary>
    /// db is the till's local database; its cached categories and products are refreshed here
    /// after each change (see RefreshCacheAsync).
    /// </summary>
    public CanteenManagementWindow(CanteenApiClient api, CanteenPosDb db, CanteenSession session)
    {
        InitializeComponent();
        _api = api;
        _db = db;
        // Bound prices format with the till's culture, like the texts the other windows build.
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);

        TabProducts.Visibility = session.HasAnyPermission(ProductsPermission) ? Visibility.Visible : Visibility.Collapsed;
        TabCategories.Visibility = session.HasAnyPermission(CategoriesPermission) ? Visibility.Visible : Visibility.Collapsed;
        TabSales.Visibility = session.HasAnyPermission(SalesPermission) ? Visibility.Visible : Visibility.Collapsed;
        TabBalances.Visibility = session.HasAnyPermission(BalanceReportPermission) ? Visibility.Visible : Visibility.Collapsed;
        // A collapsed tab hides only its header, so the first permitted one is selected explicitly.
        Tabs.SelectedItem = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Visibility == Visibility.Visible);

        Loaded += async (_, _) =>
        {
            if (TabProducts.Visibility == Visibility.Visible) await LoadProductsAsync();
            if (TabCategories.Visibility == Visibility.Visible) await LoadCategoriesAsync();
            if (TabSales.Visibility == Visibility.Visible) await LoadSalesAsync();
        };
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    // ─── Ortak ─────────────────────────────────────────────────────────

    /// <summary>
    /// Runs one handler's steps; an exception (an unreachable server, a file that cannot be read
    /// or written) is logged under eventName and shown, so nothing escapes into WPF.
    /// </summary>
    private async Task RunAsync(string eventName, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            KioskLogger.Warning(eventName, "Kantin yönetim işlemi tamamlanamadı.", exception: ex);
            CanteenNotify.Error(this, $"İşlem tamamlanamadı: {ex.Message}");
        }
    }

    /// <summary>Shows the server's refusal, if there was one, and tells the caller to stop.</summary>
    private bool Refused(bool ok, string? error)
    {
        if (!ok)
            CanteenNotify.Error(this, error ?? "İşlem gerçekleştirilemedi.");
        return !ok;
    }

    /// <summary>The list's selected item, or null after asking the user to pick one.</summary>
    private T? Selected<T>(ListView list, string what) where T : class
    {
        if (list.SelectedItem is T item)
            return item;
        CanteenNotify.Info(this, $"Önce listeden bir {what} seçin.");
        return null;
    }

    /// <summary>
    /// Replaces the cached categories and products with the server's, as the sync's catalogue steps
    /// do; awaited after each change, so the cache is current when the till re-renders on close.
    /// </summary>
    private Task RefreshCacheAsync() => RunAsync("canteen_pos_management_cache_refresh_failed", async () =>
    {
        _db.ReplaceCategories(await _api.GetCategoriesAsync());
        _db.ReplaceProducts(await _api.GetProductsAsync());
    });

    /// <summary>
    /// Asks where to save and writes the file there; a cancelled dialog writes nothing.
    /// </summary>
    private Task ExportCsvAsync(string baseName, string eventName, Action<string> write)
    {
        var dialog = new SaveFileDialog { Filter = CsvFilter, FileName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmm}.csv" };
        if (dialog.ShowDialog(this) != true)
            return Task.CompletedTask;

        return RunAsync(eventName, () =>
        {
            write(dialog.FileName);
            CanteenNotify.Success(this, "CSV dosyası kaydedildi.");
            return Task.CompletedTask;
        });
    }

    // ─── Ürünler ───────────────────────────────────────────────────────

    private Task LoadProductsAsync() => RunAsync("canteen_pos_management_products_load_failed", async () =>
    {
        _products = await _api.GetAdminProductsAsync();
        ProductList.ItemsSource = _products;
    });

    private async void OnNewProductClicked(object sender, RoutedEventArgs e) => await EditProductAsync(null);

    private async void OnEditProductClicked(object sender, RoutedEventArgs e)
    {
        if (Selected<CanteenProductAdminDto>(ProductList, "ürün") is { } product)
            await EditProductAsync(product);
    }

    /// <summary>
    /// Opens the product editor with fresh categories and sends its result as a create when it has
    /// no product id, otherwise as an update.
    /// </summary>
    private Task EditProductAsync(CanteenProductAdminDto? existing) => RunAsync("canteen_pos_management_product_save_failed", async () =>
    {
        var categories = await _api.GetCategoriesAsync();
        var dialog = new CanteenProductEditWindow(_api, categories, existing) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null)
            return;

        var (ok, _, error) = dialog.ProductId is null
            ? await _api.CreateProductAsync(dialog.Result)
            : await _api.UpdateProductAsync(dialog.ProductId.Value, dialog.Result);
        if (Refused(ok, error))
            return;

        CanteenNotify.Success(this, dialog.ProductId is null ? "Ürün eklendi." : "Ürün güncellendi.");
        await LoadProductsAsync();
        await RefreshCacheAsync();
    });

    private async void OnAdjustStockClicked(object sender, RoutedEventArgs e)
    {
        if (Selected<CanteenProductAdminDto>(ProductList, "ürün") is not { } product)
            return;

        var dialog = new CanteenStockAdjustWindow(product.Name, product.StockQuantity) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        await RunAsync("canteen_pos_management_stock_failed", async () =>
        {
            var (ok, _, error) = await _api.AdjustProductStockAsync(product.Id, dialog.AdjustmentQuantity);
            if (Refused(ok, error))
                return;

            CanteenNotify.Success(this, $"{product.Name} stoğu güncellendi.");
            await LoadProductsAsync();
            await RefreshCacheAsync();
        });
    }

    private async void OnExportProductsClicked(object sender, RoutedEventArgs e) =>
        await ExportCsvAsync("urunler", "canteen_pos_management_products_export_failed",
            path => CanteenCsv.ExportProducts(path, _products));

    /// <summary>
    /// Reads the chosen file; rows that could not be read are listed and the rest are sent only
    /// after the user agrees.
    /// </summary>
    private async void OnImportProductsClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = CsvFilter };
        if (dialog.ShowDialog(this) != true)
            return;

        await RunAsync("canteen_pos_management_products_import_failed", async () =>
        {
            var rows = CanteenCsv.ParseImport(dialog.FileName, out var errors);
            // At most ten errors are listed, so a wrong file does not fill the screen.
            var errorList = string.Join("\n", errors.Take(10)) + (errors.Count > 10 ? $"\n… ve {errors.Count - 10} satır daha" : "");
            if (rows.Count == 0)
            {
                CanteenNotify.Error(this, errors.Count > 0 ? errorList : "Dosyada aktarılacak ürün bulunamadı.", "CSV İçe Aktar");
                return;
            }

            if (errors.Count > 0 && !CanteenConfirm.Ask(this,
                    $"{errors.Count} satır okunamadı:\n{errorList}\n\nOkunan {rows.Count} ürün yine de aktarılsın mı?",
                    "CSV İçe Aktar", confirmText: "Aktar", cancelText: "Vazgeç"))
                return;

            var (ok, report, error) = await _api.BulkImportProductsAsync(rows);
            if (Refused(ok, error))
                return;

            CanteenNotify.Success(this, report is null
                ? $"{rows.Count} ürün aktarıldı."
                : $"Aktarım tamamlandı: {report.Created} yeni, {report.Updated} güncellendi, {report.Skipped} atlandı.");
            await LoadProductsAsync();
            await RefreshCacheAsync();
        });
    }

    private async void OnInvoiceOcrClicked(object sender, RoutedEventArgs e) =>
        await RunAsync("canteen_pos_management_invoice_ocr_failed", async () =>
        {
            var dialog = new CanteenInvoiceOcrWindow(_api) { Owner = this };
            dialog.ShowDialog();
            if (dialog.Applied)
            {
                await LoadProductsAsync();
                await RefreshCacheAsync();
            }
        });

    // ─── Kategoriler ───────────────────────────────────────────────────

    private Task LoadCategoriesAsync() => RunAsync("canteen_pos_management_categories_load_failed", async () =>
    {
        CategoryList.ItemsSource = await _api.GetCategoriesAsync();
    });

    private async void OnNewCategoryClicked(object sender, RoutedEventArgs e) => await EditCategoryAsync(null);

    private async void OnEditCategoryClicked(object sender, RoutedEventArgs e)
    {
        if (Selected<CanteenCategoryDto>(CategoryList, "kategori") is { } category)
            await EditCategoryAsync(category);
    }

    private async Task EditCategoryAsync(CanteenCategoryDto? existing)
    {
        var dialog = new CanteenCategoryEditWindow(existing) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null)
            return;

        await RunAsync("canteen_pos_management_category_save_failed", async () =>
        {
            var (ok, _, error) = dialog.CategoryId is null
                ? await _api.CreateCategoryAsync(dialog.Result)
                : await _api.UpdateCategoryAsync(dialog.CategoryId.Value, dialog.Result);
            if (Refused(ok, error))
                return;

            CanteenNotify.Success(this, dialog.CategoryId is null ? "Kategori eklendi." : "Kategori güncellendi.");
            await LoadCategoriesAsync();
            await RefreshCacheAsync();
        });
    }

    // ─── Satışlar ──────────────────────────────────────────────────────

    private Task LoadSalesAsync() => RunAsync("canteen_pos_management_sales_load_failed", async () =>
    {
        _sales = await _api.GetSalesAsync();
        SaleList.ItemsSource = _sales.Select(s => new SaleRow(
            s,
            s.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            s.PaymentType switch
            {
                "Wallet" => "Cüzdan",
                "Cash" => "Nakit",
                "Card" => "Kart",
                _ => s.PaymentType,
            },
            s.IsVoided ? "İptal edildi" : "Tamamlandı")).ToList();
    });

    private void OnShowReceiptClicked(object sender, RoutedEventArgs e)
    {
        if (Selected<SaleRow>(SaleList, "satış") is { } row)
            new CanteenSaleReceiptWindow(row.Sale) { Owner = this }.ShowDialog();
    }

    private async void OnVoidSaleClicked(object sender, RoutedEventArgs e)
    {
        if (Selected<SaleRow>(SaleList, "satış") is not { Sale: var sale })
            return;
        if (sale.IsVoided)
        {
            CanteenNotify.Info(this, "Bu satış zaten iptal edilmiş.");
            return;
        }

        var prompt = new CanteenTextPromptWindow("Satışı İptal Et", $"{sale.ReceiptNumber} numaralı satışın iptal nedenini yazın.", "İptal Et") { Owner = this };
        if (prompt.ShowDialog() != true)
            return;

        await RunAsync("canteen_pos_management_sale_void_failed", async () =>
        {
            var (ok, _, error) = await _api.VoidSaleAsync(sale.Id, prompt.Value);
            if (Refused(ok, error))
                return;

            CanteenNotify.Success(this, $"{sale.ReceiptNumber} numaralı satış iptal edildi.");
            await LoadSalesAsync();
        });
    }

    private async void OnExportSalesClicked(object sender, RoutedEventArgs e) =>
        await ExportCsvAsync("satislar", "canteen_pos_management_sales_export_failed",
            path => CanteenCsv.ExportSales(path, _sales));

    // ─── Bakiye raporu ─────────────────────────────────────────────────

    /// <summary>
    /// Fetches every student and staff balance from the server first, then asks where to save them
    /// as one file; balances are written with the invariant culture, as the other exports write
    /// amounts.
    /// </summary>
    private async void OnExportBalancesClicked(object sender, RoutedEventArgs e) =>
        await RunAsync("canteen_pos_management_balance_report_failed", async () =>
        {
            var students = await _api.GetAllStudentsAsync();
            var staff = await _api.GetStaffDirectoryAsync();
            var rows = students
                .Select(s => new[] { "Öğrenci", s.FullName, s.StudentNumber, s.Classroom ?? "", s.Balance.ToString(CultureInfo.InvariantCulture) })
                .Concat(staff.Select(p => new[] { "Personel", p.FullName, p.Category, p.SubDetail, p.Balance.ToString(CultureInfo.InvariantCulture) }))
                .ToList();
            await ExportCsvAsync("bakiye_raporu", "canteen_pos_management_balance_report_failed",
                path => CanteenCsv.ExportGeneric(path, BalanceReportHeader, rows));
        });
}
