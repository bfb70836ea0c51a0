/*
 * Stand-in for the school's server: checks bearer tokens and serves the school's site page (/), the
 * auth API, the card-scan hub (/hubs/tracking) and gate reader route, the food database's product
 * route, the update site (downloads/) and uploaded images. The canteen API is in CanteenRoutes.cs.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;

namespace SchoolServerStub;

/// <summary>Stand-in for the school's card-scan hub; it only broadcasts, clients call nothing.</summary>
public sealed class TrackingHub : Hub;

public static class StubServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    private const string UserKey = "stub-user";
    private static readonly string[] OpenRoutes = ["/api/health", "/api/auth/login", "/api/auth/refresh", "/api/auth/logout", "/api/gate", "/api/v2"];

    /// <summary>
    /// Builds the stand-in with fresh state from the data file (default: stub-data.json beside the
    /// assembly, or config Stub:DataFile). url overrides --urls (default 127.0.0.1:5080); with port
    /// 0 read app.Urls after StartAsync. accessTokenLifetime overrides Stub:AccessTokenSeconds (900).
    /// </summary>
    public static WebApplication Build(string? url = null, string? dataFile = null, TimeSpan? accessTokenLifetime = null, string[]? args = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args ?? [], ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var urls = url ?? builder.Configuration[WebHostDefaults.ServerUrlsKey];
        builder.WebHost.UseUrls(string.IsNullOrWhiteSpace(urls) ? DefaultUrl : urls);

        var state = StubState.Load(dataFile ?? builder.Configuration["Stub:DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "stub-data.json"));
        state.AccessTokenLifetime = accessTokenLifetime ?? TimeSpan.FromSeconds(builder.Configuration.GetValue("Stub:AccessTokenSeconds", 900));
        builder.Services.AddSingleton(state);
        builder.Services.AddSignalR();

        var app = builder.Build();
        var oneAtATime = new SemaphoreSlim(1, 1);
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            await oneAtATime.WaitAsync();
            try
            {
                if (path.StartsWithSegments("/hubs") || (path.StartsWithSegments("/api") && !OpenRoutes.Any(r => path.StartsWithSegments(r))))
                {
                    if (state.UserForToken(BearerToken(ctx)) is not { } user)
                    {
                        ctx.Response.StatusCode = 401;
                        await ctx.Response.WriteAsJsonAsync(new { error = "Oturum geçersiz ya da süresi dolmuş." });
                        return;
                    }

                    ctx.Items[UserKey] = user;
                }

                if (!path.StartsWithSegments("/hubs"))
                {
                    await next();
                    return;
                }
            }
            finally
            {
                oneAtATime.Release();
            }

            // The hub's connections are long-lived, so they run outside the one-at-a-time gate.
            await next();
        });

        // Stand-in for the school's site, the page the kiosk shell shows.
        app.MapGet("/", () => Results.File(Path.Combine(AppContext.BaseDirectory, "school-site.html"), "text/html; charset=utf-8"));
        MapAuth(app, state);
        MapHubAndGate(app, state);
        MapFoodAndUpdates(app, state);
        CanteenRoutes.Map(app, state);
        return app;
    }

    /// <summary>The in-memory state of a built stand-in, for tests to look at between requests.</summary>
    public static StubState State(WebApplication app) => app.Services.GetRequiredService<StubState>();

    internal static StubUser CurrentUser(HttpContext ctx) => (StubUser)ctx.Items[UserKey]!;

    internal static IResult Error(string message, int status = 400) =>
        Results.Json(new { error = message }, statusCode: status);

    /// <summary>403 unless the signed-in user holds the permission (super admin and "*" hold all).</summary>
    internal static IResult? Deny(HttpContext ctx, string permission) =>
        CurrentUser(ctx).Can(permission) ? null : Error("Bu işlem için yetkiniz yok.", 403);

    internal static RouteHandlerBuilder RequirePermission(this RouteHandlerBuilder route, string permission) =>
        route.AddEndpointFilter((context, next) => Deny(context.HttpContext, permission) is { } denied ? ValueTask.FromResult<object?>(denied) : next(context));

    /// <summary>The Authorization bearer header, else the access_token query SignalR uses for websockets.</summary>
    private static string? BearerToken(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var query = ctx.Request.Query["access_token"].ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : query.Length > 0 ? query : null;
    }

    private static void MapAuth(WebApplication app, StubState state)
    {
        app.MapGet("/api/health", () => new { status = "ok" });

        app.MapPost("/api/auth/login", (LoginRequest req) =>
        {
            var user = state.FindUser(req.Username?.Trim());
            if (user is null || user.Password != req.Password
                || !string.Equals(user.TenantKey, req.TenantKey?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return Error("Kullanıcı adı, şifre ya da okul kodu hatalı.", 401);
            }

            var (access, refresh) = state.IssueTokens(user.Username);
            return Results.Ok(new
            {
                accessToken = access, refreshToken = refresh, username = user.Username,
                role = user.Role, schoolId = state.SchoolId, displayName = user.DisplayName
            });
        });

        app.MapPost("/api/auth/refresh", (TokenRequest req) => state.Refresh(req.RefreshToken) is { } pair
            ? Results.Ok(new { accessToken = pair.Access, refreshToken = pair.Refresh })
            : Error("Oturum yenilenemedi; yeniden giriş yapın.", 401));

        app.MapPost("/api/auth/logout", (TokenRequest? req, HttpContext ctx) =>
        {
            state.Revoke(BearerToken(ctx), req?.RefreshToken);
            return Results.NoContent();
        });

        app.MapGet("/api/auth/me", (HttpContext ctx) => new { CurrentUser(ctx).Permissions, CurrentUser(ctx).IsSuperAdmin });
    }

    private static void MapHubAndGate(WebApplication app, StubState state)
    {
        app.MapHub<TrackingHub>("/hubs/tracking");

        // What a gate reader posts; staff cards go out as ReceiveStaffCardScan, all others as ReceiveCardScan.
        app.MapPost("/api/gate/scan", async (GateScanRequest req, IHubContext<TrackingHub> hub) =>
        {
            var cardUid = req.CardUid?.Trim();
            if (string.IsNullOrEmpty(cardUid)) return Error("Kart numarası gerekli.");
            var isStaff = state.Staff.Any(s => string.Equals(s.CardUid, cardUid, StringComparison.OrdinalIgnoreCase));
            var method = isStaff ? "ReceiveStaffCardScan" : "ReceiveCardScan";
            await hub.Clients.All.SendAsync(method, new { cardUid, schoolId = req.SchoolId ?? state.SchoolId });
            return Results.Ok(new { method });
        });
    }

    private static void MapFoodAndUpdates(WebApplication app, StubState state)
    {
        // Stand-in for the food database's product lookup, in its snake_case shape.
        app.MapGet("/api/v2/product/{barcode}.json", (string barcode) =>
        {
            if (state.Products.FirstOrDefault(x => x.Barcode == barcode) is not { } p) return Results.Ok(new { code = barcode, status = 0 });
            var product = new Dictionary<string, string?>
            {
                ["product_name"] = p.FoodName ?? p.Name, ["product_name_tr"] = p.Name, ["brands"] = p.Brand,
                ["image_url"] = p.FoodImageUrl, ["image_front_url"] = p.FoodImageUrl
            };
            return Results.Ok(new { code = barcode, status = 1, product });
        });

        // Stand-in for the update site: the package named at start (Stub:UpdatePackage, with
        // Stub:UpdateVersion) and a manifest with its SHA-512, as the updater checks it; with none
        // named the manifest is 404.
        var package = app.Configuration["Stub:UpdatePackage"] is { Length: > 0 } named ? Path.GetFullPath(named) : null;
        var version = app.Configuration["Stub:UpdateVersion"];
        app.MapGet("/downloads/latest.yml", () => package is null || string.IsNullOrWhiteSpace(version)
            ? Error("Güncelleme paketi yok.", 404)
            : Results.Text($"version: {version}\npath: {Path.GetFileName(package)}\nsha512: {Convert.ToBase64String(SHA512.HashData(File.ReadAllBytes(package)))}\n",
                "text/yaml", Encoding.UTF8));

        app.MapGet("/downloads/{file}", (string file) => package is not null && file == Path.GetFileName(package)
            ? Results.File(package, "application/octet-stream", file)
            : Error("Dosya bulunamadı.", 404));

        app.MapGet("/uploads/{name}", (string name) => state.Images.TryGetValue(name, out var image)
            ? Results.File(image.Bytes, image.ContentType)
            : Error("Görsel bulunamadı.", 404));
    }
}

internal sealed record LoginRequest(string? Username, string? Password, string? TenantKey);

internal sealed record TokenRequest(string? RefreshToken);

internal sealed record GateScanRequest(string? CardUid, Guid? SchoolId);
