/*
 * Base for tests that talk to the stand-in school server: each test gets a fresh server on a free
 * loopback port, and a helper that logs in the way the login window does.
 */
using Microsoft.AspNetCore.Builder;
using MitaRix.CanteenPos;
using SchoolServerStub;
using Xunit;

namespace MitaRix.Tests;

public abstract class StubServerTest : IAsyncLifetime
{
    protected const string Tenant = "demo-okul";
    protected static readonly Guid ElifId = Guid.Parse("a1000000-0000-0000-0000-000000000001");
    protected static readonly Guid CanId = Guid.Parse("a1000000-0000-0000-0000-000000000002");
    protected static readonly Guid ZeynepId = Guid.Parse("a2000000-0000-0000-0000-000000000001");
    protected static readonly Guid WaterId = Guid.Parse("b1000000-0000-0000-0000-000000000001");
    protected static readonly Guid AyranId = Guid.Parse("b1000000-0000-0000-0000-000000000002");
    protected static readonly Guid ToastId = Guid.Parse("b1000000-0000-0000-0000-000000000005");

    protected WebApplication Server = null!;
    protected string BaseUrl = "";

    protected virtual TimeSpan? AccessTokenLifetime => null;
    protected virtual string[]? StubArgs => null;

    public async Task InitializeAsync()
    {
        Server = StubServer.Build("http://127.0.0.1:0", accessTokenLifetime: AccessTokenLifetime, args: StubArgs);
        await Server.StartAsync();
        BaseUrl = Server.Urls.First();
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    protected StubState State => StubServer.State(Server);

    /// <summary>Logs in and hands both tokens to a new client, as the till window does.</summary>
    protected async Task<(CanteenApiClient Api, LoginResponseDto Login)> LoginAsync(string username = "mudur", string password = "mudur123")
    {
        var api = new CanteenApiClient(BaseUrl);
        var login = await api.LoginAsync(username, password, Tenant);
        Assert.NotNull(login);
        api.SetBearerToken(login.AccessToken);
        api.SetRefreshToken(login.RefreshToken);
        return (api, login);
    }

    protected static CreateCheckoutRequestDto Sale(string paymentType, Guid? studentId, params (Guid ProductId, int Quantity)[] items) => new()
    {
        PaymentType = paymentType,
        StudentId = studentId,
        Items = items.Select(i => new CheckoutItemRequestDto { ProductId = i.ProductId, Quantity = i.Quantity }).ToList()
    };
}
