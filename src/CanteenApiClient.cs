/*
 * The till's client for the school's canteen API, at the base address the caller passes
 * (AppConfig.EffectiveUrl). It owns one HttpClient and sends the cashier's bearer token. A call
 * answered 401 while a refresh token is held refreshes the tokens once, raises TokenRefreshed and
 * is sent again; a refresh the server refuses raises SessionExpired and the call throws. Calls that
 * the server can refuse return (ok, result, error) with the server's message; a server that cannot
 * be reached throws, which is how the till knows to queue a sale or wallet operation offline.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MitaRix.CanteenPos;

public sealed class CanteenApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Lets only one refresh run at a time; calls that failed with the old token wait for it and
    /// then retry with the new one.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private string? _accessToken;
    private string? _refreshToken;

    /// <summary>Yeni access ve refresh token; arka plan iş parçacığında gelebilir.</summary>
    public event Action<string, string>? TokenRefreshed;
    public event Action? SessionExpired;

    public CanteenApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public void SetBearerToken(string? accessToken) => _accessToken = accessToken;

    public void SetRefreshToken(string? refreshToken) => _refreshToken = refreshToken;

    /// <summary>SignalR bağlantısı her bağlanışta güncel (yenilenmiş olabilecek) token'ı buradan alır.</summary>
    /// <remarks>
    /// With a refresh token held, one authenticated call goes first, so an expired token is
    /// refreshed on its 401; a server that cannot be reached leaves the stored token.
    /// </remarks>
    public async Task<string?> GetSessionAccessTokenAsync()
    {
        if (!string.IsNullOrEmpty(_refreshToken))
        {
            try
            {
                await GetMeAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Unreachable, or the session ended (SessionExpired is raised): the stored token.
            }
        }

        return _accessToken;
    }

    #region Oturum

    /// <summary>
    /// Null when the server refuses the credentials; an unreachable server throws.
    /// </summary>
    public async Task<LoginResponseDto?> LoginAsync(string username, string password, string tenantKey)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/login", new { username, password, tenantKey }, JsonOptions).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LoginResponseDto>(JsonOptions).ConfigureAwait(false);
    }

    public Task<MeResponseDto?> GetMeAsync() => GetAsync<MeResponseDto>("api/auth/me", nullWhenNotFound: true);

    /// <summary>
    /// Ends the session on the server; failures are only logged, since the till moves on anyway.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            await SendAsync<object>(HttpMethod.Post, "api/auth/logout", () => JsonContent.Create(new { refreshToken = _refreshToken }, options: JsonOptions)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_logout_failed", "Kantin POS oturumu sunucuda kapatılamadı.", exception: ex);
        }
    }

    /// <summary>
    /// Never throws: an unreachable server gives (false, elapsed milliseconds).
    /// </summary>
    public async Task<(bool Reachable, long LatencyMs)> PingWithLatencyAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await _http.GetAsync("api/health", cts.Token).ConfigureAwait(false);
            return (response.IsSuccessStatusCode, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception)
        {
            return (false, stopwatch.ElapsedMilliseconds);
        }
    }

    #endregion

    #region Katalog ve rehber

    public async Task<List<CanteenCategoryDto>> GetCategoriesAsync() =>
        await GetAsync<List<CanteenCategoryDto>>("api/canteen/categories").ConfigureAwait(false) ?? new();

    public async Task<List<CanteenProductDto>> GetProductsAsync() =>
        await GetAsync<List<CanteenProductDto>>("api/canteen/products").ConfigureAwait(false) ?? new();

    public async Task<List<StudentListItemDto>> GetAllStudentsAsync() =>
        await GetAsync<List<StudentListItemDto>>("api/canteen/students").ConfigureAwait(false) ?? new();

    public async Task<List<StaffDirectoryItemDto>> GetStaffDirectoryAsync() =>
        await GetAsync<List<StaffDirectoryItemDto>>("api/canteen/staff").ConfigureAwait(false) ?? new();

    #endregion

    #region Kart ve cüzdan

    public Task<StudentListItemDto?> GetStudentByCardAsync(string cardUid) =>
        GetAsync<StudentListItemDto>($"api/canteen/students/by-card/{Uri.EscapeDataString(cardUid)}", nullWhenNotFound: true);

    public Task<StaffDirectoryItemDto?> GetStaffByCardAsync(string cardUid) =>
        GetAsync<StaffDirectoryItemDto>($"api/canteen/staff/by-card/{Uri.EscapeDataString(cardUid)}", nullWhenNotFound: true);

    public Task<WalletStatusDto?> GetWalletStatusAsync(Guid studentId) =>
        GetAsync<WalletStatusDto>($"api/canteen/wallets/{studentId}", nullWhenNotFound: true);

    public Task<StaffWalletStatusDto?> GetStaffWalletStatusAsync(Guid staffId, string sourceType) =>
        GetAsync<StaffWalletStatusDto>($"api/canteen/staff-wallets/{Uri.EscapeDataString(sourceType)}/{staffId}", nullWhenNotFound: true);

    public Task<(bool Success, CanteenCheckoutResponseDto? Response, string? Error)> CompleteSaleAsync(CreateCheckoutRequestDto request) =>
        SendAsync<CanteenCheckoutResponseDto>(HttpMethod.Post, "api/canteen/sales", () => JsonContent.Create(request, options: JsonOptions));

    public async Task<(bool Success, decimal? NewBalance, string? Error)> DepositToWalletAsync(
        Guid studentId, decimal amount, string? note, bool isOfflineSync = false, string? offlineClientId = null, CancellationToken ct = default)
    {
        var (ok, result, error) = await SendAsync<WalletOperationResponseDto>(HttpMethod.Post, $"api/canteen/wallets/{studentId}/deposit",
            () => JsonContent.Create(new { amount, note, isOfflineSync, offlineClientId }, options: JsonOptions), ct).ConfigureAwait(false);
        return (ok, result?.NewBalance, error);
    }

    public async Task<(bool Success, decimal? NewBalance, string? Error)> DeductFromWalletAsync(Guid studentId, decimal amount, string? note)
    {
        var (ok, result, error) = await SendAsync<WalletOperationResponseDto>(HttpMethod.Post, $"api/canteen/wallets/{studentId}/deduct",
            () => JsonContent.Create(new { amount, note }, options: JsonOptions)).ConfigureAwait(false);
        return (ok, result?.NewBalance, error);
    }

    public async Task<(bool Success, decimal? NewBalance, string? Error)> ChangeStaffWalletAsync(
        Guid staffId, string sourceType, decimal amount, string? note, bool isDeduct)
    {
        var (ok, result, error) = await SendAsync<WalletOperationResponseDto>(HttpMethod.Post,
            $"api/canteen/staff-wallets/{Uri.EscapeDataString(sourceType)}/{staffId}/change",
            () => JsonContent.Create(new { amount, note, isDeduct }, options: JsonOptions)).ConfigureAwait(false);
        return (ok, result?.NewBalance, error);
    }

    #endregion

    #region Yönetim

    public async Task<(bool Success, string? ImageUrl, string? Error)> UploadProductImageAsync(byte[] bytes, string fileName, string contentType)
    {
        var (ok, result, error) = await SendAsync<Dictionary<string, string>>(HttpMethod.Post, "api/canteen/products/images",
            () => FileContent(bytes, fileName, contentType)).ConfigureAwait(false);
        return (ok, result?.GetValueOrDefault("url"), error);
    }

    public Task<(bool Success, InvoiceOcrParseResponseDto? Result, string? Error)> ParseInvoiceOcrAsync(byte[] bytes, string fileName, string contentType) =>
        SendAsync<InvoiceOcrParseResponseDto>(HttpMethod.Post, "api/canteen/invoice-ocr", () => FileContent(bytes, fileName, contentType));

    public Task<(bool Success, BulkImportReportDto? Report, string? Error)> BulkImportProductsAsync(List<BulkImportProductRowDto> rows) =>
        SendAsync<BulkImportReportDto>(HttpMethod.Post, "api/canteen/products/bulk-import", () => JsonContent.Create(rows, options: JsonOptions));

    public async Task<List<CanteenProductAdminDto>> GetAdminProductsAsync() =>
        await GetAsync<List<CanteenProductAdminDto>>("api/canteen/admin/products").ConfigureAwait(false) ?? new();

    public Task<(bool Success, CanteenProductAdminDto? Product, string? Error)> CreateProductAsync(UpsertCanteenProductRequestDto request) =>
        SendAsync<CanteenProductAdminDto>(HttpMethod.Post, "api/canteen/admin/products", () => JsonContent.Create(request, options: JsonOptions));

    public Task<(bool Success, CanteenProductAdminDto? Product, string? Error)> UpdateProductAsync(Guid productId, UpsertCanteenProductRequestDto request) =>
        SendAsync<CanteenProductAdminDto>(HttpMethod.Put, $"api/canteen/admin/products/{productId}", () => JsonContent.Create(request, options: JsonOptions));

    /// <summary>Stoğu verilen miktar kadar artırır (eksi değer azaltır).</summary>
    public Task<(bool Success, CanteenProductAdminDto? Product, string? Error)> AdjustProductStockAsync(Guid productId, int quantity) =>
        SendAsync<CanteenProductAdminDto>(HttpMethod.Post, $"api/canteen/admin/products/{productId}/stock", () => JsonContent.Create(new { quantity }, options: JsonOptions));

    public Task<(bool Success, CanteenCategoryDto? Category, string? Error)> CreateCategoryAsync(UpsertCanteenCategoryRequestDto request) =>
        SendAsync<CanteenCategoryDto>(HttpMethod.Post, "api/canteen/categories", () => JsonContent.Create(request, options: JsonOptions));

    public Task<(bool Success, CanteenCategoryDto? Category, string? Error)> UpdateCategoryAsync(Guid categoryId, UpsertCanteenCategoryRequestDto request) =>
        SendAsync<CanteenCategoryDto>(HttpMethod.Put, $"api/canteen/categories/{categoryId}", () => JsonContent.Create(request, options: JsonOptions));

    public async Task<List<CanteenSaleListItemDto>> GetSalesAsync() =>
        await GetAsync<List<CanteenSaleListItemDto>>("api/canteen/sales").ConfigureAwait(false) ?? new();

    public Task<(bool Success, CanteenSaleListItemDto? Sale, string? Error)> VoidSaleAsync(Guid saleId, string reason) =>
        SendAsync<CanteenSaleListItemDto>(HttpMethod.Post, $"api/canteen/sales/{saleId}/void", () => JsonContent.Create(new { reason }, options: JsonOptions));

    #endregion

    #region Gönderim

    private static MultipartFormDataContent FileContent(byte[] bytes, string fileName, string contentType)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        return new MultipartFormDataContent { { file, "file", fileName } };
    }

    private async Task<T?> GetAsync<T>(string url, bool nullWhenNotFound = false)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), default).ConfigureAwait(false);
        if (nullWhenNotFound && response.StatusCode == HttpStatusCode.NotFound)
        {
            return default;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    /// <summary>
    /// A refusal from the server gives (false, default, its message); a transport failure or a
    /// server error (5xx) throws.
    /// </summary>
    private async Task<(bool Success, T? Result, string? Error)> SendAsync<T>(
        HttpMethod method, string url, Func<HttpContent> content, CancellationToken ct = default)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(method, url) { Content = content() }, ct).ConfigureAwait(false);
        if ((int)response.StatusCode >= 500)
        {
            // A failing server is treated like an unreachable one, so the till keeps the item queued.
            response.EnsureSuccessStatusCode();
        }

        if (!response.IsSuccessStatusCode)
        {
            return (false, default, await ReadErrorAsync(response).ConfigureAwait(false));
        }

        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (true, string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions), null);
    }

    /// <summary>
    /// Sends with the current token; a 401 with a refresh token held refreshes once and sends a
    /// fresh copy of the request. A 401 that cannot be cured throws.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        var tokenUsed = _accessToken;
        var response = await _http.SendAsync(WithToken(build(), tokenUsed), ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(_refreshToken))
        {
            response.Dispose();
            if (await RefreshTokensAsync(tokenUsed, ct).ConfigureAwait(false))
            {
                response = await _http.SendAsync(WithToken(build(), _accessToken), ct).ConfigureAwait(false);
            }
            else
            {
                throw new HttpRequestException("Oturum süresi doldu.", null, HttpStatusCode.Unauthorized);
            }
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            throw new HttpRequestException("Yetkisiz istek (401).", null, HttpStatusCode.Unauthorized);
        }

        return response;
    }

    private static HttpRequestMessage WithToken(HttpRequestMessage request, string? token)
    {
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    /// <summary>
    /// True when the tokens are fresh (refreshed here, or already by a concurrent call); false
    /// after the server refused the refresh token, which raises SessionExpired once.
    /// </summary>
    private async Task<bool> RefreshTokensAsync(string? tokenUsed, CancellationToken ct)
    {
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_accessToken != tokenUsed)
            {
                return true;
            }

            if (string.IsNullOrEmpty(_refreshToken))
            {
                return false;
            }

            using var response = await _http.PostAsJsonAsync("api/auth/refresh", new { refreshToken = _refreshToken }, JsonOptions, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.Forbidden)
            {
                // Kept from being tried again, so the expiry is reported once.
                _refreshToken = null;
                SessionExpired?.Invoke();
                return false;
            }

            response.EnsureSuccessStatusCode();
            var tokens = await response.Content.ReadFromJsonAsync<TokenPairDto>(JsonOptions, ct).ConfigureAwait(false);
            _accessToken = tokens!.AccessToken;
            _refreshToken = string.IsNullOrWhiteSpace(tokens.RefreshToken) ? _refreshToken : tokens.RefreshToken;
            TokenRefreshed?.Invoke(_accessToken, _refreshToken!);
            return true;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            var error = JsonSerializer.Deserialize<ApiErrorDto>(body, JsonOptions);
            if (!string.IsNullOrWhiteSpace(error?.Error))
            {
                return error.Error;
            }
        }
        catch (JsonException)
        {
            // Gövde JSON değilse durum kodu gösterilir.
        }

        return $"Sunucu isteği reddetti ({(int)response.StatusCode}).";
    }

    #endregion

    public void Dispose()
    {
        _http.Dispose();
        _refreshLock.Dispose();
    }
}
