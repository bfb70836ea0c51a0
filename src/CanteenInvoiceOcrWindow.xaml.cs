/*
 * Scans a supplier invoice through the canteen API and lets staff correct the extracted lines
 * before sending them as a bulk product import. Choosing a file stores its path and enables
 * analysis. Analysis reads the bytes, derives a content type and calls ParseInvoiceOcrAsync.
 * RenderRows then builds one editable row per item and records that row's controls in _rows. Apply
 * reads those controls back, skips invalid rows, and calls BulkImportProductsAsync. On success it
 * sets Applied and closes. The header and every row take their column widths from the same
 * RowColumns array, so they stay aligned.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace MitaRix.CanteenPos;

/// <summary>
/// Kantin (yemekhane) POS — Tedarikçi Faturası OCR penceresi.
///
/// OCR, fatura analizi ve toplu ürün aktarımı <see cref="CanteenApiClient"/> üzerinden yapılır.
///
/// Akış: dosya/görsel seç → "Analiz Et" → sonuç satırlarını
/// kullanıcı inceler/düzenler → "Sisteme Yansıt" (<see cref="CanteenApiClient.BulkImportProductsAsync"/>).
/// </summary>
public partial class CanteenInvoiceOcrWindow : Window
{
    /// <summary>
    /// Supplied by the caller; this window only uses it for the OCR parse and the bulk import and
    /// does not create or dispose it.
    /// </summary>
    private readonly CanteenApiClient _api;
    /// <summary>
    /// Null until a file is chosen; OnAnalyzeClicked returns immediately while it is null or blank.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// Holds one entry per rendered row, in the same order as RowsList children; OnApplyClicked
    /// reads edited values only through these, so it must be cleared whenever rows are rebuilt.
    /// </summary>
    private readonly List<RowState> _rows = new();

    /// <summary>Satır listesinin şablon sütunları — başlık ve her satır bununla eş hizalı.</summary>
    private static readonly (GridLength Width, string Header)[] RowColumns =
    {
        (new GridLength(28d), ""),
        (new GridLength(1d, GridUnitType.Star), "ÜRÜN ADI"),
        (new GridLength(120d), "KATEGORİ"),
        (new GridLength(110d), "BARKOD"),
        (new GridLength(90d), "FİYAT"),
        (new GridLength(90d), "MALİYET"),
        (new GridLength(70d), "STOK"),
    };

    /// <summary>
    /// Becomes true only after a successful bulk import, just before the window closes, so the
    /// opener can tell whether products were changed.
    /// </summary>
    public bool Applied { get; private set; }

    public CanteenInvoiceOcrWindow(CanteenApiClient api)
    {
        InitializeComponent();
        _api = api;
        // Builds the header from RowColumns once at construction; BuildRow uses the same widths
        // for every row.
        BuildHeaderRow();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void BuildHeaderRow()
    {
        // Builds the header columns and their titles; called once, from the constructor.
        RowsHeaderRow.ColumnDefinitions.Clear();
        for (var index = 0; index < RowColumns.Length; index++)
        {
            RowsHeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = RowColumns[index].Width });
            var headerText = new TextBlock
            {
                Text = RowColumns[index].Header,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(index == 0 ? 0 : 8, 0, 8, 0),
            };
            Grid.SetColumn(headerText, index);
            RowsHeaderRow.Children.Add(headerText);
        }
    }

    private void OnChooseFileClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Fiş/Fatura dosyaları (*.pdf;*.png;*.jpg;*.jpeg;*.webp)|*.pdf;*.png;*.jpg;*.jpeg;*.webp",
        };
        // Cancelling or closing the dialog (false or null) leaves the previous path and button
        // state unchanged.
        if (dialog.ShowDialog(this) != true) return;

        _filePath = dialog.FileName;
        TxtFileName.Text = Path.GetFileName(dialog.FileName);
        TxtFileName.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
        BtnAnalyze.IsEnabled = true;
    }

    private async void OnAnalyzeClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_filePath)) return;

        // The button stays disabled during the request so a second click cannot start a parallel
        // analysis; the finally block re-enables it on every exit path.
        BtnAnalyze.IsEnabled = false;
        TxtEmptyHint.Visibility = Visibility.Collapsed;
        ResultsGrid.Visibility = Visibility.Collapsed;
        TxtAnalyzing.Visibility = Visibility.Visible;

        try
        {
            var fileBytes = await File.ReadAllBytesAsync(_filePath);
            // The extension is lowercased before matching, e.g. "fatura.JPG" gives ".jpg" and then
            // "image/jpeg"; any other extension falls back to application/octet-stream.
            var contentType = Path.GetExtension(_filePath).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                _ => "application/octet-stream",
            };

            var (success, result, error) = await _api.ParseInvoiceOcrAsync(
                fileBytes, Path.GetFileName(_filePath), contentType);

            // A successful call that returns no items is treated like a failure. The message comes
            // from the result's ErrorMessage first, then the server's refusal text, then fixed text.
            // ResultsGrid was already collapsed above, so earlier rows stay hidden.
            if (!success || result is null || result.Items.Count == 0)
            {
                CanteenNotify.Error(Owner ?? this,
                    result?.ErrorMessage ?? error ?? "Faturadan ürün çıkarılamadı.",
                    "Fiş Analizi Başarısız");
                TxtEmptyHint.Visibility = Visibility.Visible;
                return;
            }

            RenderRows(result);
        }
        catch (Exception exception)
        {
            // Covers both file-read and network exceptions: the details are logged, and the user
            // sees a generic message plus the empty hint again.
            KioskLogger.Warning("canteen_pos_invoice_ocr_failed", "Fiş OCR analizi başarısız oldu.", exception: exception);
            CanteenNotify.Error(Owner ?? this, "Fiş analizi sırasında bir hata oluştu. Lütfen internet bağlantınızı kontrol edin.");
            TxtEmptyHint.Visibility = Visibility.Visible;
        }
        finally
        {
            TxtAnalyzing.Visibility = Visibility.Collapsed;
            BtnAnalyze.IsEnabled = true;
        }
    }

    private void RenderRows(InvoiceOcrParseResponseDto result)
    {
        // Both lists are cleared together so _rows and the visible rows stay index-aligned after a
        // re-analysis.
        _rows.Clear();
        RowsList.Children.Clear();

        foreach (var parsedItem in result.Items)
        {
            RowsList.Children.Add(BuildRow(parsedItem));
        }

        // For 3 items and warnings "a" and "b", this yields "3 ürün tespit edildi — … ⚠ a · b";
        // with no warnings, the suffix is empty.
        TxtResultSummary.Text =
            $"{result.Items.Count} ürün tespit edildi — göndermeden önce inceleyip düzeltebilirsiniz." +
            (result.Warnings.Count > 0 ? "  ⚠ " + string.Join(" · ", result.Warnings) : "");

        ResultsGrid.Visibility = Visibility.Visible;
        // Apply becomes usable only once rows exist.
        BtnApply.IsEnabled = true;
    }

    private Border BuildRow(InvoiceOcrItemDto item)
    {
        var rowGrid = new Grid();
        // Each row creates fresh column definitions with the same widths as the header, so fixed
        // and star columns line up.
        for (var index = 0; index < RowColumns.Length; index++)
        {
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = RowColumns[index].Width });
        }

        // Every row starts included; unchecking it drops the row from the import.
        var include = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(include, 0);
        rowGrid.Children.Add(include);

        var nameBox = RowTextBox(item.Name, 1);
        var categoryBox = RowTextBox(item.CategoryName, 2);
        var barcodeBox = RowTextBox(item.Barcode ?? "", 3);
        // Prices are shown in invariant culture with at most two decimals, e.g. 12.50 becomes
        // "12.5" and 10.00 becomes "10"; OnApplyClicked parses them back in invariant culture.
        var priceBox = RowTextBox(item.Price.ToString("0.##", CultureInfo.InvariantCulture), 4);
        var costBox = RowTextBox(item.CostPrice.ToString("0.##", CultureInfo.InvariantCulture), 5);
        var stockBox = RowTextBox(item.StockQuantity.ToString(), 6);

        rowGrid.Children.Add(nameBox);
        rowGrid.Children.Add(categoryBox);
        rowGrid.Children.Add(barcodeBox);
        rowGrid.Children.Add(priceBox);
        rowGrid.Children.Add(costBox);
        rowGrid.Children.Add(stockBox);

        // Keeps references to the controls so Apply reads the user's edited text rather than the
        // original DTO values.
        _rows.Add(new RowState
        {
            Include = include,
            Name = nameBox,
            Category = categoryBox,
            Barcode = barcodeBox,
            Price = priceBox,
            CostPrice = costBox,
            Stock = stockBox,
        });

        return new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 4),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Child = rowGrid,
        };
    }

    /// <summary>
    /// Applies the shared cell styling and sets the grid column; the caller still has to add the
    /// box to the row grid.
    /// </summary>
    private static TextBox RowTextBox(string text, int column)
    {
        var box = new TextBox
        {
            Text = text,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(box, column);
        return box;
    }

    private async void OnApplyClicked(object sender, RoutedEventArgs e)
    {
        var products = new List<BulkImportProductRowDto>();
        foreach (var state in _rows)
        {
            // Rows are skipped silently when unchecked, when the name is blank, or when the price
            // fails to parse or is not above zero.
            if (state.Include.IsChecked != true) continue;
            var name = state.Name.Text.Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Commas are turned into dots so a typed "12,50" parses as 12.50 under the invariant
            // culture.
            if (!decimal.TryParse(state.Price.Text.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture, out var price) || price <= 0)
            {
                continue;
            }

            // The parse results for cost and stock are ignored; a failed parse leaves 0. For
            // example, stock "abc" sends 0. A negative cost is clamped to 0 below.
            decimal.TryParse(state.CostPrice.Text.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture, out var cost);
            int.TryParse(state.Stock.Text, out var stock);

            products.Add(new BulkImportProductRowDto
            {
                Name = name,
                CategoryName = string.IsNullOrWhiteSpace(state.Category.Text) ? null : state.Category.Text.Trim(),
                Barcode = string.IsNullOrWhiteSpace(state.Barcode.Text) ? null : state.Barcode.Text.Trim(),
                Price = price,
                CostPrice = cost < 0 ? 0 : cost,
                StockQuantity = stock,
                ApplyPriceUpdate = true,
            });
        }

        // When nothing valid remains, the user is warned and no API call is made.
        if (products.Count == 0)
        {
            CanteenNotify.Warning(Owner ?? this, "Sisteme yansıtılacak (işaretli ve geçerli) ürün yok.");
            return;
        }

        BtnApply.IsEnabled = false;
        try
        {
            // The report may be null even on success, so each count below falls back to 0.
            var (success, report, error) = await _api.BulkImportProductsAsync(products);
            if (!success)
            {
                CanteenNotify.Error(Owner ?? this, "Ürünler sisteme yansıtılamadı: " + error);
                return;
            }

            CanteenNotify.Success(Owner ?? this,
                $"{report?.Created ?? 0} eklendi, {report?.Updated ?? 0} güncellendi, {report?.Skipped ?? 0} atlandı.",
                "Fiş Sisteme Yansıtıldı");
            // Set before Close so it already holds true once the window has closed.
            Applied = true;
            Close();
        }
        catch (Exception exception)
        {
            KioskLogger.Warning("canteen_pos_invoice_ocr_apply_failed", "Fiş satırları sisteme yansıtılamadı.", exception: exception);
            CanteenNotify.Error(Owner ?? this, "Sisteme yansıtma sırasında bağlantı hatası oluştu.");
        }
        finally
        {
            BtnApply.IsEnabled = true;
        }
    }

    /// <summary>
    /// Holds the editable controls of one rendered row; the required modifiers force all seven to
    /// be set when it is created.
    /// </summary>
    private sealed class RowState
    {
        public required CheckBox Include;
        public required TextBox Name;
        public required TextBox Category;
        public required TextBox Barcode;
        public required TextBox Price;
        public required TextBox CostPrice;
        public required TextBox Stock;
    }
}
