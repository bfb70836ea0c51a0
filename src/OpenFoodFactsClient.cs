/*
 * Looks up a barcode in the configured food database and returns a display name and an image link.
 * The request asks only for the name, brand and image fields. The code prefers the Turkish name,
 * prefixes the first brand when the name lacks it, and rewrites http image links to https. Any
 * miss or exception, including a failure in building the URL, yields (null, null).
 */
namespace MitaRix.CanteenPos;

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Open Food Facts ücretsiz ürün API'si — bilinmeyen barkodun ürün adı ve görselini internetten çeker.
/// </summary>
public static class OpenFoodFactsClient
{
    /// <summary>
    /// A single shared client with an 8-second timeout. A timeout raises an exception, which the
    /// catch turns into (null, null).
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>Ürün adı + varsa görsel URL'i döner; ürün bulunamazsa veya hata olursa (null, null).</summary>
    public static async Task<(string? Name, string? ImageUrl)> LookupAsync(string barcode, CancellationToken ct = default)
    {
        try
        {
            // TrimEnd keeps a configured trailing slash from doubling before "/api", and the
            // barcode is escaped so it stays one path segment.
            var url = ConfigService.Load().FoodDatabaseUrl.TrimEnd('/') + "/api/v2/product/"
                + Uri.EscapeDataString(barcode)
                + ".json?fields=product_name,product_name_tr,brands,image_front_url,image_url";

            var response = await Http.GetFromJsonAsync<LookupResponse>(url, ct);
            // Only status 1 with a product counts as found. A missing status deserializes as 0 and
            // is treated as not found.
            if (response?.Status != 1 || response.Product is null)
            {
                return (null, null);
            }

            var name = string.IsNullOrWhiteSpace(response.Product.ProductNameTr)
                ? response.Product.ProductName
                : response.Product.ProductNameTr;

            if (string.IsNullOrWhiteSpace(name))
            {
                return (null, null);
            }

            // Marka genelde ismin başında yoksa ismin önüne ekle ("CocaCola kutu" gibi) — sadece ilk markayı al.
            var firstBrand = response.Product.Brands?.Split(',')[0].Trim();
            // With brands "BrandA, BrandB" and the name "Cracker", the result is "BrandA Cracker".
            // A name that already contains "branda" in any case is kept as it is.
            var displayName = !string.IsNullOrWhiteSpace(firstBrand)
                && !name.Contains(firstBrand, StringComparison.OrdinalIgnoreCase)
                    ? $"{firstBrand} {name}".Trim()
                    : name.Trim();

            var imageUrl = response.Product.ImageFrontUrl ?? response.Product.ImageUrl;
            if (imageUrl is not null && imageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                imageUrl = "https://" + imageUrl["http://".Length..];
            }

            return (displayName, imageUrl);
        }
        catch
        {
            // The bare catch also swallows cancellation through ct, so a cancelled lookup returns
            // (null, null) instead of throwing.
            return (null, null); // ağ/timeout/parse hatası
        }
    }

    private sealed class LookupResponse
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("product")]
        public LookupProduct? Product { get; set; }
    }

    private sealed class LookupProduct
    {
        [JsonPropertyName("product_name")]
        public string? ProductName { get; set; }

        [JsonPropertyName("product_name_tr")]
        public string? ProductNameTr { get; set; }

        [JsonPropertyName("brands")]
        public string? Brands { get; set; }

        [JsonPropertyName("image_front_url")]
        public string? ImageFrontUrl { get; set; }

        [JsonPropertyName("image_url")]
        public string? ImageUrl { get; set; }
    }
}
