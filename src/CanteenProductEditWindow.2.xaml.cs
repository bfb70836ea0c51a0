/*
 * Collects product fields for a create or edit dialog and, on save, validates and packs them into
 * an UpsertCanteenProductRequestDto exposed as Result. The API call that stores the product is not
 * made here: the caller reads Result and ProductId once DialogResult is true. A null ProductId
 * means the dialog was opened without an existing product. The image link can be typed, set by
 * uploading a local file through CanteenApiClient, or filled by the barcode lookup, and each path
 * refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Cache;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;

namespace MitaRix.CanteenPos;

/// <summary>
/// Yeni ürün ekleme / mevcut ürünü düzenleme modalı (ad, kategori, barkod, fiyat, stok, eşik, görsel, aktif).
/// </summary>
public partial class CanteenProductEditWindow : Window
{
    private readonly CanteenApiClient _api;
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
            // Prices are written with the invariant culture and at most two decimals, e.g. 12.50
            // shows as "12.5" and 10 as "10", which matches the invariant parse in OnSaveClicked.
            TxtPrice.Text = existing.Price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TxtCostPrice.Text = existing.CostPrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            TxtStock.Text = existing.StockQuantity.ToString();
            TxtLowStock.Text = existing.LowStockThreshold?.ToString() ?? "";
            TxtImageUrl.Text = existing.ImageUrl ?? "";
            ChkActive.IsChecked = existing.IsActive;
            // Selection is matched by Id; if no listed category has the product's CategoryId, the
            // box stays empty and saving sends a null category.
            CmbCategory.SelectedItem = categories.FirstOrDefault(c => c.Id == existing.CategoryId);
        }

        UpdateImagePreview();
        Loaded += (_, _) => TxtName.Focus();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnImageUrlTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateImagePreview();
    }

    /// <summary>
    /// Girilen ürün görseli linkini anlık önizler. Geçersiz bir URL'de önizlemeyi gizler —
    /// kaydı engellemez, sadece göstermeyi atlar.
    /// </summary>
    private void UpdateImagePreview()
    {
        var url = TxtImageUrl.Text.Trim();
        // Only text starting with http (so https too) or data: is tried; anything else shows the
        // placeholder without attempting a load.
        if (string.IsNullOrWhiteSpace(url) || (!url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) &&
                                               !url.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase)))
        {
            ImgPreview.Visibility = Visibility.Collapsed;
            TxtImagePlaceholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // A string that passes the prefix check but is not a valid absolute URI makes this
            // constructor throw, and the catch below turns that into the placeholder.
            bitmap.UriSource = new System.Uri(url, System.UriKind.Absolute);
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.Default;
            // CacheIfAvailable lets an already fetched link be previewed from the cache instead of
            // being downloaded again.
            bitmap.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
            bitmap.EndInit();
            ImgPreview.Source = bitmap;
            ImgPreview.Visibility = Visibility.Visible;
            TxtImagePlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            ImgPreview.Visibility = Visibility.Collapsed;
            TxtImagePlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Bilgisayardaki bir görsel dosyasını API'ye yükleyip dönen URL'i ürün formuna atar.
    /// </summary>
    private async void OnPickImageClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Görsel dosyaları (*.jpg;*.jpeg;*.png;*.webp;*.gif)|*.jpg;*.jpeg;*.png;*.webp;*.gif",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        BtnPickImage.IsEnabled = false;
        // The original content is kept so the finally block can restore the button after success,
        // a failed upload, the early return or an exception.
        var originalContent = BtnPickImage.Content;
        BtnPickImage.Content = "Yükleniyor…";
        try
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(dialog.FileName);
            var extension = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
            // The MIME type comes only from the extension; .jpg, .jpeg and anything unexpected are
            // sent as image/jpeg.
            var mime = extension switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                _ => "image/jpeg",
            };

            var (ok, url, error) = await _api.UploadProductImageAsync(bytes, System.IO.Path.GetFileName(dialog.FileName), mime);
            // A reported success without a URL is treated as a failure, so the form never receives
            // an empty link.
            if (!ok || string.IsNullOrWhiteSpace(url))
            {
                CanteenNotify.Error(Owner ?? this, "Görsel yüklenemedi: " + error);
                return;
            }

            TxtImageUrl.Text = url;
            UpdateImagePreview();
        }
        catch (System.Exception ex)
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

    /// <summary>
    /// Barkod alanı odak kaybettiğinde, Open Food Facts herkese açık katalogundan aynı
    /// barkodla ürün adını ve görselini bulup boş alanları doldurur. Bulamazsa
    /// kasiyer elle doldurur; kaydı engellemez.
    /// </summary>
    private async void OnBarcodeLostFocus(object sender, RoutedEventArgs e)
    {
        var barcode = TxtBarcode.Text.Trim();
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        TxtBarcodeLookupStatus.Text = "Ürün veritabanında aranıyor…";
        var (name, imageUrl) = await OpenFoodFactsClient.LookupAsync(barcode);
        // A blank name counts as not found even when an image link came back, so nothing is filled
        // in that case.
        if (string.IsNullOrWhiteSpace(name))
        {
            TxtBarcodeLookupStatus.Text = "Bu barkoda ait ürün bulunamadı — bilgileri elle girin.";
            return;
        }

        // Existing text is never overwritten, so a name or image link the cashier already typed
        // wins over the lookup result.
        if (string.IsNullOrWhiteSpace(TxtName.Text))
        {
            TxtName.Text = name;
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

        // A comma is swapped for a dot before the invariant parse, so "12,5" reads as 12.5; a
        // zero, negative or unparsable price stops the save.
        if (!decimal.TryParse(TxtPrice.Text.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var price) || price <= 0)
        {
            ShowStatus("Geçerli bir satış fiyatı girin.");
            return;
        }

        // The parse result is not checked: unparsable cost text leaves costPrice at 0, and a
        // negative value is clamped to 0 when the request is built.
        decimal.TryParse(TxtCostPrice.Text.Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var costPrice);

        // Stock is parsed with the current culture and falls back to 0 when the text is blank or
        // not a whole number.
        if (!int.TryParse(TxtStock.Text, out var stock))
        {
            stock = 0;
        }

        // Only a positive threshold is kept; blank, zero, negative or invalid text sends null.
        int? lowStock = int.TryParse(TxtLowStock.Text, out var parsedLow) && parsedLow > 0
            ? parsedLow
            : (int?)null;

        var category = CmbCategory.SelectedItem as CanteenCategoryDto;
        // Barcode and image link are trimmed, and blank ones become null rather than empty
        // strings.
        Result = new UpsertCanteenProductRequestDto
        {
            Name = name,
            Price = price,
            CostPrice = costPrice < 0 ? 0 : costPrice,
            StockQuantity = stock,
            LowStockThreshold = lowStock,
            Barcode = string.IsNullOrWhiteSpace(TxtBarcode.Text) ? null : TxtBarcode.Text.Trim(),
            ImageUrl = string.IsNullOrWhiteSpace(TxtImageUrl.Text) ? null : TxtImageUrl.Text.Trim(),
            IsActive = ChkActive.IsChecked == true,
            CategoryId = category?.Id,
            CategoryName = category?.Name,
        };
        // Only this path fills Result; cancelling leaves it null.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// The window stays open so the field can be corrected, and the status box stays visible once
    /// shown.
    /// </summary>
    private void ShowStatus(string message)
    {
        TxtStatus.Text = message;
        StatusBox.Visibility = Visibility.Visible;
    }
}
