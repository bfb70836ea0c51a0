/*
 * The till's in-memory sale state: the customer bound to the sale (student or staff, with the
 * wallet figures the checks read) and one cart line per product with its quantity.
 */
namespace MitaRix.CanteenPos;

/// <summary>
/// Satışa bağlı öğrenci veya personel. Öğrencide StudentId, personelde StaffId ile StaffType
/// dolu olur; bakiye değişince yeni bir kopya kurulur.
/// </summary>
public sealed class ActiveCustomer
{
    public string DisplayName { get; init; } = "";
    /// <summary>Sınıf · numara ya da kategori · ayrıntı; müşteri panelinin ikinci satırı.</summary>
    public string SubLabel { get; init; } = "";
    public decimal Balance { get; init; }
    /// <summary>Ürün adlarıyla; personel ve önbellekten gelen müşteride boş.</summary>
    public List<string> RestrictedProducts { get; init; } = new();
    /// <summary>Null ya da 0 sınırsız demektir.</summary>
    public decimal? DailyLimit { get; init; }
    /// <summary>Bilinmiyorsa null; o zaman günlük limit denetimi atlanır.</summary>
    public decimal? RemainingToday { get; init; }
    public Guid? StudentId { get; init; }
    public Guid? StaffId { get; init; }
    public string? StaffType { get; init; }
    public string? StaffCategory { get; init; }

    /// <summary>
    /// Müşteri panelinde gösterilen ad. Personelin kategorisi zaten SubLabel'da yazdığı için
    /// burada yalnızca ad gösterilir.
    /// </summary>
    public string CustomerDisplayName => DisplayName;
}

/// <summary>Sepette bir ürün satırı; aynı ürün tekrar eklenince Quantity artar.</summary>
public sealed class CartLine
{
    public required CanteenProductDto Product { get; init; }
    public int Quantity { get; set; }
    public decimal LineTotal => Product.Price * Quantity;
}
