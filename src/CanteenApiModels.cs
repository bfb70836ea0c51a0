/*
 * Data carried between the till and the school's canteen API, in the shapes the till's windows,
 * local database and sync service read and write. They travel as JSON with web defaults
 * (camelCase), so the server and the offline queue see the same property names.
 */
using System.Text.Json.Serialization;

namespace MitaRix.CanteenPos;

public sealed class LoginResponseDto
{
    /// <summary>
    /// Strings start as "" so that a property missing from the JSON reads as empty rather than
    /// null; the other string-bearing models here follow the same rule.
    /// </summary>
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Username { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// A missing or null schoolId in the reply stays null here rather than becoming Guid.Empty.
    /// </summary>
    public Guid? SchoolId { get; set; }
    public string DisplayName { get; set; } = "";
}

/// <summary>
/// Body of a successful api/auth/refresh reply. RefreshTokensAsync takes AccessToken as it is but
/// keeps the old refresh token when RefreshToken is blank, so a server that does not rotate it
/// still works; both values then go to TokenRefreshed.
/// </summary>
public sealed class TokenPairDto
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}

/// <summary>
/// Fetched through GetMeAsync, which gives null on a 404. GetSessionAccessTokenAsync also calls it
/// only so that an expired token gets refreshed on the 401, and it ignores the result.
/// </summary>
public sealed class MeResponseDto
{
    public List<string> Permissions { get; set; } = new();
    public bool IsSuperAdmin { get; set; }
}

/// <summary>
/// IsActive starts as true, so a reply that leaves isActive out reads as active; the upsert and
/// product types below do the same.
/// </summary>
public sealed class CanteenCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// The same body serves both CreateCategoryAsync (POST) and UpdateCategoryAsync (PUT to the
/// category's id).
/// </summary>
public sealed class UpsertCanteenCategoryRequestDto
{
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }
    public string? Icon { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Satış ekranının ürünü: yerel önbellekte tutulur.</summary>
public sealed class CanteenProductDto
{
    public Guid Id { get; set; }
    public Guid? CategoryId { get; set; }
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public int StockQuantity { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Yönetim ekranının ürünü: maliyet ve düşük stok eşiği de taşır.</summary>
public sealed class CanteenProductAdminDto
{
    public Guid Id { get; set; }
    public Guid? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public int StockQuantity { get; set; }
    public int? LowStockThreshold { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// One shape for both creating and updating a product. CategoryId and CategoryName are both
/// nullable, so either can be left out of the request.
/// </summary>
public sealed class UpsertCanteenProductRequestDto
{
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public int StockQuantity { get; set; }
    public int? LowStockThreshold { get; set; }
    public string? Barcode { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid? CategoryId { get; set; }
    public string? CategoryName { get; set; }
}

/// <summary>
/// One row of the list that BulkImportProductsAsync posts in a single request; the server's counts
/// come back as BulkImportReportDto.
/// </summary>
public sealed class BulkImportProductRowDto
{
    public string Name { get; set; } = "";
    public string? CategoryName { get; set; }
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public int StockQuantity { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>Mevcut (aynı barkod ya da ad) ürünün fiyatı da güncellensin mi.</summary>
    public bool ApplyPriceUpdate { get; set; }
}

public sealed class BulkImportReportDto
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
}

public sealed class StudentListItemDto
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    /// <summary>
    /// Computed and trimmed on every read: an empty LastName gives FirstName with no trailing
    /// space, and both empty give "". It has no setter, so System.Text.Json writes it but never
    /// reads it back.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    public string StudentNumber { get; set; } = "";
    public string? Classroom { get; set; }
    public string? CardUid { get; set; }
    public decimal Balance { get; set; }
}

public sealed class StaffDirectoryItemDto
{
    private string? _displayName;

    public Guid Id { get; set; }
    public string FullName { get; set; } = "";
    /// <summary>Arama satırında gösterilen ad; verilmemişse tam ad.</summary>
    public string DisplayName
    {
        // A null, empty or whitespace-only display name falls back to FullName, so search rows and
        // the balance window show FullName instead of a blank name.
        get => string.IsNullOrWhiteSpace(_displayName) ? FullName : _displayName;
        set => _displayName = value;
    }
    /// <summary>Personel kaydının geldiği tablo (ör. "Teacher", "Staff"); cüzdan çağrıları bunu ister.</summary>
    public string SourceType { get; set; } = "";
    public string Category { get; set; } = "";
    public string SubDetail { get; set; } = "";
    public string? CardUid { get; set; }
    public decimal Balance { get; set; }
}

/// <summary>
/// Returned by GetWalletStatusAsync, which gives null on a 404 rather than throwing; the balance
/// window reads only Balance from it.
/// </summary>
public sealed class WalletStatusDto
{
    public decimal Balance { get; set; }
    public List<string> RestrictedProducts { get; set; } = new();
    public decimal? DailyLimit { get; set; }
    public decimal? RemainingToday { get; set; }
}

public sealed class StaffWalletStatusDto
{
    public decimal Balance { get; set; }
}

/// <summary>
/// Only NewBalance is read from a wallet operation reply. The deposit, deduct and staff change
/// methods hand it back as a nullable decimal, which is null when the call was refused or the body
/// was empty.
/// </summary>
public sealed class WalletOperationResponseDto
{
    public decimal NewBalance { get; set; }
}

public sealed class CheckoutItemRequestDto
{
    public Guid ProductId { get; set; }
    public int Quantity { get; set; }
}

public sealed class CreateCheckoutRequestDto
{
    /// <summary>"Wallet", "Cash" ya da "Card".</summary>
    public string PaymentType { get; set; } = "";
    public List<CheckoutItemRequestDto> Items { get; set; } = new();
    /// <summary>
    /// HasValidWalletCustomer accepts either a non-empty StudentId, or a non-empty StaffId with a
    /// non-blank StaffType. For example, StaffId set and StaffType "" with no StudentId gives
    /// false.
    /// </summary>
    public Guid? StudentId { get; set; }
    public string? StudentName { get; set; }
    public Guid? StaffId { get; set; }
    public string? StaffType { get; set; }
    public bool IsOfflineSync { get; set; }
    public DateTime? OfflineOccurredAt { get; set; }
    public string? OfflineClientId { get; set; }

    /// <summary>
    /// JsonIgnore keeps this flag and HasValidWalletCustomer out of the JSON that is posted or
    /// stored. The comparison ignores case, so "wallet" also counts as a wallet payment.
    /// </summary>
    [JsonIgnore]
    public bool IsWalletPayment => string.Equals(PaymentType, "Wallet", StringComparison.OrdinalIgnoreCase);

    /// <summary>Öğrencide boş olmayan StudentId, personelde StaffId ile birlikte StaffType.</summary>
    [JsonIgnore]
    public bool HasValidWalletCustomer =>
        (StudentId is { } studentId && studentId != Guid.Empty)
        || (StaffId is { } staffId && staffId != Guid.Empty && !string.IsNullOrWhiteSpace(StaffType));
}

/// <summary>
/// CompleteSaleAsync returns this as its Response; it is null when the call was refused or the
/// success body was blank.
/// </summary>
public sealed class CanteenCheckoutResponseDto
{
    public Guid SaleId { get; set; }
    public string ReceiptNumber { get; set; } = "";
    public decimal TotalAmount { get; set; }
}

public sealed class CanteenSaleItemDto
{
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// With Quantity 2, ProductName "Su" and TotalPrice 5, the row reads "2 × Su  —  5.00 ₺". The
    /// decimal separator follows the current culture.
    /// </summary>
    public decimal TotalPrice { get; set; }

    /// <summary>Fiş penceresinin kalem listesi şablonsuz olduğundan satır metni budur.</summary>
    public override string ToString() => $"{Quantity} × {ProductName}  —  {TotalPrice:0.00} ₺";
}

/// <summary>
/// Listed by GetSalesAsync and returned by VoidSaleAsync for the sale it voided. The void fields
/// are nullable, unlike CreatedAt.
/// </summary>
public sealed class CanteenSaleListItemDto
{
    public Guid Id { get; set; }
    public string ReceiptNumber { get; set; } = "";
    public string CustomerDisplayName { get; set; } = "";
    public decimal TotalAmount { get; set; }
    public string PaymentType { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public bool IsVoided { get; set; }
    public DateTime? VoidedAt { get; set; }
    public string? VoidedBy { get; set; }
    public string? VoidReason { get; set; }
    public List<CanteenSaleItemDto> Items { get; set; } = new();
}

public sealed class InvoiceOcrItemDto
{
    public string Name { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public int StockQuantity { get; set; }
}

/// <summary>
/// ErrorMessage arrives inside a successful reply. It is separate from the error string that
/// SendAsync returns when the server refuses the call.
/// </summary>
public sealed class InvoiceOcrParseResponseDto
{
    public List<InvoiceOcrItemDto> Items { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public sealed class CardScanBroadcastDto
{
    public string CardUid { get; set; } = "";
    public Guid? SchoolId { get; set; }
}

/// <summary>Sunucu bir isteği reddettiğinde gövdede dönen hata.</summary>
public sealed class ApiErrorDto
{
    /// <summary>
    /// ReadErrorAsync uses this only when it is not blank. A blank value, or a body that is not
    /// JSON, gives the message with the numeric status code instead.
    /// </summary>
    public string? Error { get; set; }
}
