/*
 * Creates or edits a product. The constructor copies an existing product into the fields, and Save
 * validates them and builds Result, which the caller reads after a true dialog result along with
 * ProductId. The image URL box updates the preview on every text change, and picking a file
 * uploads it through the API client and writes the returned URL into that box. Leaving the barcode
 * box looks the code up in the food database and fills the name and image only where they are
 * still blank.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace MitaRix.CanteenPos;

public partial class CanteenProductEditWindow : Window
{
    private readonly CanteenApiClient _api;
    /// <summary>
    /// This is null when no existing product was passed, so ProductId is null for a new product.
    /// </summary>
    private readonly Guid? _existingId;

    public UpsertCanteenProductRequestDto? Result { get; private set; }
    public Guid? ProductId => _existingId;

    public CanteenProductEditWindow(
        CanteenApiClient api,
        List<CanteenCategoryDto> categories,
        CanteenProductAdminDto? existing = null)
    {
        InitializeComponent();
        _api = api;

        CmbCategory.ItemsSource = categories;

        _existingId = existing?.Id;

        if (existing is not null)
        {
            TxtTitle.Text = "Ürünü Düzenle";
            TxtName.Text = existing.Name;
            TxtBarcode.Text = existing.Barcode ?? "";
            // The invariant "0.##" format drops trailing zeros and uses a dot, so 12.50 becomes
            // "12.5", which the save parser reads back unchanged.
            TxtPrice.Text = existing.Price.ToString("0.##", CultureInfo.InvariantCulture);
            TxtCostPrice.Text = existing.CostPrice.ToString("0.##", CultureInfo.InvariantCulture);
            TxtStock.Text = existing.StockQuantity.ToString();
            TxtLowStock.Text = existing.LowStockThreshold?.ToString() ?? "";
            TxtImageUrl.Text = existing.ImageUrl ?? "";
            ChkActive.IsChecked = existing.IsActive;

            // If no category matches CategoryId, FirstOrDefault yields null and the combo box
            // stays unselected, so saving sends no category.
            CmbCategory.SelectedItem = categories.FirstOrDefault(c => c.Id == existing.CategoryId);
        }

        UpdateImagePreview();
        // Focus is set in Loaded, once the window's controls are shown and can take keyboard
        // focus.
        Loaded += (_, _) => TxtName.Focus();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnImageUrlTextChanged(object sender, TextChangedEventArgs e) => UpdateImagePreview();

    private void UpdateImagePreview()
    {
        var url = TxtImageUrl.Text.Trim();
        // Only text that starts with "http" or "data:" is loaded as a source; anything else, such
        // as a local file path, shows the placeholder.
        if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
        {
            ImgPreview.Visibility = Visibility.Collapsed;
            TxtImagePlaceholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(url, UriKind.Absolute);
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
            bmp.EndInit();
            ImgPreview.Source = bmp;
            ImgPreview.Visibility = Visibility.Visible;
            TxtImagePlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            ImgPreview.Visibility = Visibility.Collapsed;
            TxtImagePlaceholder.Visibility = Visibility.Visible;
        }
    }

    private async void OnPickImageClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Görsel dosyaları (*.jpg;*.jpeg;*.png;*.webp;*.gif)|*.jpg;*.jpeg;*.png;*.webp;*.gif"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The button stays disabled during the read and upload so a second upload cannot start.
        // The finally block restores it, even after the early return on a failed upload.
        BtnPickImage.IsEnabled = false;
        var originalContent = BtnPickImage.Content;
        BtnPickImage.Content = "Yükleniyor…";

        try
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // Both .jpg and .jpeg, and any other extension, fall through to image/jpeg.
            var contentType = extension switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                _ => "image/jpeg"
            };

            var (ok, imageUrl, error) = await _api.UploadProductImageAsync(bytes, Path.GetFileName(dialog.FileName), contentType);
            // A call that reports success but returns a blank URL also counts as a failure.
            if (!ok || string.IsNullOrWhiteSpace(imageUrl))
            {
                CanteenNotify.Error(Owner ?? this, $"Görsel yüklenemedi: {error}");
                return;
            }

            TxtImageUrl.Text = imageUrl;
            UpdateImagePreview();
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_product_image_upload_failed", "Ürün görseli yüklenemedi.", exception: ex);
            CanteenNotify.Error(Owner ?? this, "Görsel yüklenirken bir hata oluştu. Lütfen internet bağlantınızı kontrol edin.");
        }
        finally
        {
            BtnPickImage.IsEnabled = true;
            BtnPickImage.Content = originalContent;
        }
    }

    private async void OnBarcodeLostFocus(object sender, RoutedEventArgs e)
    {
        var barcode = TxtBarcode.Text.Trim();
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        // The status is shown before the lookup is awaited, so it stays visible while the request
        // runs. Every focus loss with a non-blank barcode starts a new lookup.
        TxtBarcodeLookupStatus.Text = "Ürün veritabanında aranıyor…";
        var (productName, imageUrl) = await OpenFoodFactsClient.LookupAsync(barcode);

        if (string.IsNullOrWhiteSpace(productName))
        {
            TxtBarcodeLookupStatus.Text = "Bu barkoda ait ürün bulunamadı — bilgileri elle girin.";
            return;
        }

        // Lookup results never overwrite what the user typed; the name and image URL are filled
        // only when they are still blank.
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            TxtName.Text = productName;
        }

        if (!string.IsNullOrWhiteSpace(imageUrl) && string.IsNullOrWhiteSpace(TxtImageUrl.Text))
        {
            TxtImageUrl.Text = imageUrl;
            UpdateImagePreview();
        }

        TxtBarcodeLookupStatus.Text = "✓ Ürün veritabanından bulundu ve dolduruldu.";
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        var name = TxtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowStatus("Ürün adı zorunludur.");
            return;
        }

        // Commas become dots before the invariant parse, so "12,50" and "12.50" both give 12.50. A
        // zero, negative or unparsable price stops the save.
        if (!decimal.TryParse(TxtPrice.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price <= 0)
        {
            ShowStatus("Geçerli bir satış fiyatı girin.");
            return;
        }

        // A failed parse leaves costPrice at 0, and a negative cost is clamped to 0 when Result is
        // built.
        decimal.TryParse(TxtCostPrice.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var costPrice);

        if (!int.TryParse(TxtStock.Text, out var stock))
        {
            stock = 0;
        }

        // A zero, negative or unparsable threshold becomes null.
        int? lowStockThreshold = int.TryParse(TxtLowStock.Text, out var lowValue) && lowValue > 0 ? lowValue : null;

        var category = CmbCategory.SelectedItem as CanteenCategoryDto;

        // Result is assigned only here, after validation has passed, so it stays null on cancel or
        // close.
        Result = new UpsertCanteenProductRequestDto
        {
            Name = name,
            Price = price,
            CostPrice = costPrice < 0 ? 0 : costPrice,
            StockQuantity = stock,
            LowStockThreshold = lowStockThreshold,
            Barcode = string.IsNullOrWhiteSpace(TxtBarcode.Text) ? null : TxtBarcode.Text.Trim(),
            ImageUrl = string.IsNullOrWhiteSpace(TxtImageUrl.Text) ? null : TxtImageUrl.Text.Trim(),
            IsActive = ChkActive.IsChecked == true,
            CategoryId = category?.Id,
            CategoryName = category?.Name
        };

        DialogResult = true;
        Close();
    }

    private void ShowStatus(string message)
    {
        TxtStatus.Text = message;
        StatusBox.Visibility = Visibility.Visible;
    }
}
