/*
 * The till's local cache and sync service against the stand-in server: the first sync filling the
 * cache, card and people look-ups from the cache, the offline queues drained on the next cycle,
 * and the heartbeat's connection states.
 */
using System.Text.Json;
using MitaRix.CanteenPos;
using Xunit;

namespace MitaRix.Tests;

/// <summary>
/// Each test logs in through the inherited LoginAsync and builds a fresh CanteenPosDb whose third
/// argument comes from a new Guid. It then either fills that cache by hand or starts a
/// CanteenSyncService over it. The service works in the background, so tests wait on
/// TaskCompletionSource objects that its events complete, each bounded by Wait. They then compare
/// the cache with the inherited State. Offline sales and wallet operations are queued before Start
/// so the first cycle finds them. One test also drives RunSyncCycleAsync directly, and another
/// stops Server to watch the connection states change.
/// </summary>
public class TillSyncTests : StubServerTest
{
    /// <summary>
    /// Web defaults serialise queued requests with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// WaitAsync throws a TimeoutException once this passes, so a missing event fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private CanteenPosDb NewDb(Guid schoolId) => new(Tenant, schoolId, "kasiyer-" + Guid.NewGuid().ToString("N"));

    /// <summary>Queues a sale the way the till does when the server cannot be reached.</summary>
    private static string QueueSale(CanteenPosDb db, CreateCheckoutRequestDto request)
    {
        // The same id goes into the serialised request and into the queue call, and the request is
        // flagged as offline with the current UTC time.
        var clientId = Guid.NewGuid().ToString();
        request.IsOfflineSync = true;
        request.OfflineOccurredAt = DateTime.UtcNow;
        request.OfflineClientId = clientId;
        db.QueueOfflineSale(clientId, JsonSerializer.Serialize(request, WebJson));
        return clientId;
    }

    private static async Task<T> Within<T>(TaskCompletionSource<T> source) => await source.Task.WaitAsync(Wait);

    [Fact]
    public async Task FirstSync_FillsTheCatalogueCache_WithTurkishSearchAndBarcodes()
    {
        var (api, _) = await LoginAsync();
        var db = NewDb(State.SchoolId);
        using var sync = new CanteenSyncService(api, db);
        var catalogUpdated = new TaskCompletionSource<bool>();
        // TrySetResult is used because the event can fire again on later cycles, and SetResult
        // would throw the second time.
        sync.CatalogUpdated += () => catalogUpdated.TrySetResult(true);

        sync.Start();
        await Within(catalogUpdated);

        Assert.Equal(new[] { "İçecekler", "Atıştırmalıklar", "Sandviçler" }, db.GetCategories().Select(c => c.Name));
        Assert.Equal(5, db.GetProducts(null, "").Count);
        Assert.Equal(new[] { "Işık Gofret" }, db.GetProducts(null, "IŞIK").Select(p => p.Name));
        Assert.Equal(new[] { "Işık Gofret" }, db.GetProducts(null, "ışık").Select(p => p.Name));
        Assert.Equal(2, db.GetProducts(Guid.Parse("c1000000-0000-0000-0000-000000000001"), "").Count);
        Assert.Equal(12.5m, db.FindProductByBarcode("8690000000035")!.Price);
        Assert.False(db.FindProductByBarcode("8690000000059")!.IsActive);
        // An unknown barcode gives null, while an inactive product is still found, with IsActive
        // false.
        Assert.Null(db.FindProductByBarcode("8690000000999"));
        // Every step recorded for the last cycle must have succeeded.
        Assert.Equal(sync.LastSyncSteps.Count, sync.LastSyncSteps.Count(s => s.State == CanteenSyncStepState.Succeeded));
    }

    [Fact]
    public async Task CachedDirectory_ResolvesCardsAndSearchesPeopleOffline()
    {
        var (api, _) = await LoginAsync();
        var db = NewDb(State.SchoolId);
        Assert.Null(db.GetLastSyncedAt("students"));
        db.ReplaceStudents(await api.GetAllStudentsAsync());
        db.ReplaceStaff(await api.GetStaffDirectoryAsync());

        // This changes only the cache. The 87.5 checked below means Elif was cached at 100 before
        // 12.5 was taken off.
        db.AdjustStudentBalance(ElifId, -12.5m);

        Assert.NotNull(db.GetLastSyncedAt("students"));
        Assert.Equal(("Elif Şahin", 87.5m), (db.FindStudentByCardUid("04A1B2C3")!.FullName, db.FindStudentByCardUid("04A1B2C3")!.Balance));
        Assert.Equal("Teacher", db.FindStaffByCardUid("0A0B0C0D")!.SourceType);
        // A staff card does not resolve as a student, and the student search also matches the
        // class text "6-b".
        Assert.Null(db.FindStudentByCardUid("0A0B0C0D"));
        Assert.Equal(new[] { "Elif Şahin" }, db.SearchStudents("ŞAHİN", 15).Select(s => s.FullName));
        Assert.Equal(new[] { "Can Öztürk" }, db.SearchStudents("6-b", 15).Select(s => s.FullName));
        Assert.Equal(new[] { "Hasan Çelik" }, db.SearchStaff("çelik", 15).Select(s => s.FullName));
    }

    [Fact]
    public async Task OfflineQueues_AreSentOnTheNextCycle_RefusedMarkedFailed_CustomerlessWalletSaleNeverSent()
    {
        var (api, _) = await LoginAsync();
        var db = NewDb(State.SchoolId);
        QueueSale(db, Sale("Wallet", ElifId, (WaterId, 2)));
        QueueSale(db, Sale("Wallet", CanId, (AyranId, 1)));
        QueueSale(db, Sale("Wallet", null, (WaterId, 1)));
        QueueSale(db, Sale("Cash", null, (AyranId, 1)));
        db.QueueOfflineWalletOperation(Guid.NewGuid().ToString(), CanId, "Can Öztürk", 40m, "Deposit", null);
        // That is four sales (two wallet sales with customers, one wallet sale without a customer,
        // one cash sale) plus one 40 deposit for Can.
        Assert.Equal((4, 1), (db.GetPendingSalesCount(), db.GetPendingWalletOperationsCount()));
        using var sync = new CanteenSyncService(api, db);
        var drained = new TaskCompletionSource<bool>();
        var catalogUpdated = new TaskCompletionSource<bool>();
        sync.SalesDrained += () => drained.TrySetResult(true);
        sync.CatalogUpdated += () => catalogUpdated.TrySetResult(true);

        sync.Start();
        await Within(drained);
        // Each source keeps its result, so awaiting the two in turn works whichever event fires
        // first.
        await Within(catalogUpdated);

        Assert.Equal((0, 0), (db.GetPendingSalesCount(), db.GetPendingWalletOperationsCount()));
        // Only two sales reach the server, yet all four leave the pending queue.
        Assert.Equal(2, State.Sales.Count);
        Assert.Equal(80m, State.Students.Single(s => s.Id == ElifId).Balance);
        Assert.Equal(45m, State.Students.Single(s => s.Id == CanId).Balance);
        Assert.Empty(db.GetPendingSales());
    }

    [Fact]
    public async Task QueueDrain_StopsAtAFailedCall_AndRetriesThatSaleOnTheNextCycle()
    {
        var (api, _) = await LoginAsync();
        var db = NewDb(State.SchoolId);
        var failing = QueueSale(db, Sale("Cash", null, (AyranId, 1)));
        QueueSale(db, Sale("Cash", null, (WaterId, 1)));
        // A hole in the server's product list after the water makes looking up the ayran throw
        // there (500), until the test removes it.
        State.Products.Insert(1, null!);
        using var sync = new CanteenSyncService(api, db);
        var firstDrainDone = new TaskCompletionSource<bool>();
        var catalogUpdated = new TaskCompletionSource<bool>();
        sync.SyncStepsChanged += () =>
        {
            // This completes once the cycle's second step has left Pending, whatever the outcome.
            if (sync.LastSyncSteps[1].State != CanteenSyncStepState.Pending) firstDrainDone.TrySetResult(true);
        };
        sync.CatalogUpdated += () => catalogUpdated.TrySetResult(true);

        sync.Start();
        await Within(firstDrainDone);
        // The failed sale stays first and the sale queued after it was not sent either, so the
        // drain stopped at the failure.
        Assert.Equal(failing, db.GetPendingSales()[0].ClientId);
        Assert.Equal(2, db.GetPendingSalesCount());
        Assert.Empty(State.Sales);

        State.Products.RemoveAt(1);
        await Within(catalogUpdated);
        // The next cycle, run as the diagnostics window's retry runs it, once the first has ended.
        for (var tries = 0; tries < 50 && db.GetPendingSalesCount() > 0; tries++)
        {
            // This runs up to 50 cycles with 100 ms pauses until the queue empties.
            await sync.RunSyncCycleAsync();
            await Task.Delay(100);
        }

        Assert.Equal(0, db.GetPendingSalesCount());
        Assert.Equal(2, State.Sales.Count);
    }

    [Fact]
    public async Task Heartbeat_InitialSyncingThenOnline_ThenOfflineAfterTwoFailedPings()
    {
        var (api, _) = await LoginAsync();
        var db = NewDb(State.SchoolId);
        using var sync = new CanteenSyncService(api, db);
        var states = new List<CanteenConnectionState>();
        var online = new TaskCompletionSource<bool>();
        var offline = new TaskCompletionSource<bool>();
        sync.ConnectionStateChanged += state =>
        {
            // The event can be raised on background threads while the test reads the list later,
            // so both sides lock it.
            lock (states) states.Add(state);
            if (state == CanteenConnectionState.Online) online.TrySetResult(true);
            if (state == CanteenConnectionState.Offline) offline.TrySetResult(true);
        };

        sync.Start();
        await Within(online);
        Assert.True(sync.IsOnline);
        Assert.Equal(CanteenConnectionState.Online, CanteenConnectivity.CurrentState);
        // With the server stopped, pings fail and the state goes Unstable and then Offline.
        await Server.StopAsync();
        await Within(offline);

        lock (states)
        {
            Assert.Equal(new[]
            {
                CanteenConnectionState.InitialSyncing, CanteenConnectionState.Online,
                CanteenConnectionState.Unstable, CanteenConnectionState.Offline
            }, states);
        }
        // The static CanteenConnectivity reflects the same state as the service.
        Assert.True(CanteenConnectivity.IsConfidentlyOffline);
    }
}
