/*
 * Stand-in for the school server's database: the in-memory users, sessions, catalogue, students,
 * staff, wallets and sales the stand-in routes read and change. Each StubServer.Build loads a
 * fresh copy from the JSON data file. API requests run one at a time, so nothing here locks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SchoolServerStub;

public sealed class StubUser
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string TenantKey { get; set; } = "";
    public string Role { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<string> Permissions { get; set; } = new();
    public bool IsSuperAdmin { get; set; }

    public bool Can(string permission) => IsSuperAdmin || Permissions.Contains("*") || Permissions.Contains(permission);
}

public sealed class StubCategory
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class StubProduct
{
    public Guid Id { get; set; }
    public Guid? CategoryId { get; set; }
    public string Name { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>Only the food-database route reads these: the brand, its generic (non-Turkish) name and image.</summary>
    public string? Brand { get; set; }
    public string? FoodName { get; set; }
    public string? FoodImageUrl { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public int StockQuantity { get; set; }
    public int? LowStockThreshold { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class StubStudent
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string StudentNumber { get; set; } = "";
    public string? Classroom { get; set; }
    public string? CardUid { get; set; }
    public decimal Balance { get; set; }
    public List<string> RestrictedProducts { get; set; } = new();
    public decimal? DailyLimit { get; set; }

    public string FullName => $"{FirstName} {LastName}".Trim();
}

public sealed class StubStaff
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string SourceType { get; set; } = "";
    public string Category { get; set; } = "";
    public string SubDetail { get; set; } = "";
    public string? CardUid { get; set; }
    public decimal Balance { get; set; }
}

public sealed class StubSaleItem
{
    [JsonIgnore] public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalPrice { get; set; }
}

/// <summary>Serialised as the till's CanteenSaleListItemDto; the wallet owner stays server-side.</summary>
public sealed class StubSale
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
    public List<StubSaleItem> Items { get; set; } = new();
    [JsonIgnore] public StubStudent? WalletStudent { get; set; }
    [JsonIgnore] public StubStaff? WalletStaff { get; set; }
}

public sealed class StubState
{
    private sealed record Session(string Username, DateTime ExpiresAt, string RefreshToken);

    public Guid SchoolId { get; set; }
    public List<StubUser> Users { get; set; } = new();
    public List<StubCategory> Categories { get; set; } = new();
    public List<StubProduct> Products { get; set; } = new();
    public List<StubStudent> Students { get; set; } = new();
    public List<StubStaff> Staff { get; set; } = new();
    [JsonIgnore] public List<StubSale> Sales { get; } = new();
    /// <summary>First answer given for each client id ("sale:..." / offline "deposit:..."), so a repeat is applied once.</summary>
    [JsonIgnore] public Dictionary<string, object> ResultsByClientId { get; } = new();
    [JsonIgnore] public Dictionary<string, (byte[] Bytes, string ContentType)> Images { get; } = new();
    [JsonIgnore] public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Sessions by access token; an expired one stays until its refresh token is used.</summary>
    private readonly Dictionary<string, Session> _sessions = new();
    private int _receiptSeq;

    public static StubState Load(string path) =>
        JsonSerializer.Deserialize<StubState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })
            ?? throw new InvalidDataException("Veri dosyası okunamadı: " + path);

    public StubUser? FindUser(string? username) =>
        Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    public (string Access, string Refresh) IssueTokens(string username)
    {
        var (access, refresh) = (NewToken(), NewToken());
        _sessions[access] = new Session(username, DateTime.UtcNow + AccessTokenLifetime, refresh);
        return (access, refresh);
    }

    /// <summary>Rotates: the old access and refresh tokens stop working.</summary>
    public (string Access, string Refresh)? Refresh(string? refreshToken)
    {
        var old = _sessions.FirstOrDefault(p => p.Value.RefreshToken == refreshToken);
        if (old.Key is null) return null;
        _sessions.Remove(old.Key);
        return IssueTokens(old.Value.Username);
    }

    public void Revoke(string? accessToken, string? refreshToken)
    {
        foreach (var key in _sessions.Where(p => p.Key == accessToken || p.Value.RefreshToken == refreshToken).Select(p => p.Key).ToList())
        {
            _sessions.Remove(key);
        }
    }

    /// <summary>The user behind a live, unexpired access token; null otherwise.</summary>
    public StubUser? UserForToken(string? accessToken) =>
        accessToken is not null && _sessions.TryGetValue(accessToken, out var session) && session.ExpiresAt > DateTime.UtcNow
            ? FindUser(session.Username) : null;

    public string NextReceiptNumber() => $"K-{DateTime.Now:yyyyMMdd}-{++_receiptSeq:0000}";

    /// <summary>The daily limit less today's (local date) wallet sales not voided; null without a limit.</summary>
    public decimal? RemainingToday(StubStudent student) => student.DailyLimit is { } limit
        ? Math.Max(0, limit - Sales.Where(s => s.WalletStudent == student && !s.IsVoided && s.CreatedAt.ToLocalTime().Date == DateTime.Now.Date).Sum(s => s.TotalAmount))
        : null;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
