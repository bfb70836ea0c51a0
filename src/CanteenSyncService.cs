/*
 * Keeps the till's local data in step with the server and tracks connection health. A 3-second
 * heartbeat pings the API and moves the shared connection state between Online, Unstable, Offline
 * and InitialSyncing. When connectivity returns, the heartbeat starts a sync cycle straight away.
 * Both the sync timer and that trigger run RunSyncCycleAsync. It first sends queued offline sales
 * and wallet operations, then replaces categories, products, students and staff in the local
 * database, recording each step's progress in _syncSteps. Busy flags make overlapping timer
 * callbacks return early, and neither timer runs until Start is called.
 */
using System.Net.Http;
using System.Text.Json;

namespace MitaRix.CanteenPos;

public sealed class CanteenSyncService : IDisposable
{
    private const int SyncIntervalSeconds = 25;
    private const int InitialSyncIntervalSeconds = 5;
    private const int HeartbeatIntervalSeconds = 3;
    /// <summary>
    /// A reachable server whose ping round trip, in milliseconds, is at or above this value counts
    /// as Unstable rather than Online.
    /// </summary>
    private const long UnstableLatencyThresholdMs = 1500;
    private readonly CanteenApiClient _api;
    private readonly CanteenPosDb _db;
    private readonly System.Threading.Timer _heartbeatTimer;
    private System.Threading.Timer _syncTimer;
    private CanteenConnectionState _state = CanteenConnectionState.Connecting;
    /// <summary>
    /// Counts failed pings in a row and is reset by any successful ping. With the limit of 2, the
    /// first miss gives Unstable and the second gives Offline.
    /// </summary>
    private int _consecutiveFailures;
    private bool _syncing;
    private bool _heartbeatBusy;
    /// <summary>
    /// Set only after all four catalog steps succeed. Until then a reachable server is reported as
    /// InitialSyncing, and syncs run every 5 seconds instead of 25.
    /// </summary>
    private bool _everSynced;
    private bool _started;
    /// <summary>
    /// Holds the result of the latest ping; sync cycles refuse to run while it is false.
    /// </summary>
    private bool _connectivityConfirmed;
    private const int ConsecutiveFailuresForOffline = 2;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public event Action<CanteenConnectionState>? ConnectionStateChanged;
    public event Action? CatalogUpdated;
    public event Action? SalesDrained;

    public IReadOnlyList<CanteenSyncStep> LastSyncSteps => _syncSteps;
    public event Action? SyncStepsChanged;

    private void UpdateStep(int index, CanteenSyncStepState state, string? error = null)
    {
        // Steps are records, so the list entry is replaced with a modified copy rather than
        // changed in place.
        _syncSteps[index] = _syncSteps[index] with { State = state, Error = error };
        SyncStepsChanged?.Invoke();
    }
    private readonly List<CanteenSyncStep> _syncSteps;

    public CanteenSyncService(CanteenApiClient api, CanteenPosDb db)
    {
        _api = api;
        _db = db;
        _syncSteps = [new("Bekleyen satışlar"), new("Bekleyen bakiye işlemleri"), new("Kategoriler"), new("Ürünler"), new("Öğrenciler"), new("Personel")];
        _heartbeatTimer = new System.Threading.Timer(_ => _ = RunHeartbeatAsync(), null, Timeout.Infinite, Timeout.Infinite);
        _syncTimer = new System.Threading.Timer(_ => _ = RunSyncCycleAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// InitialSyncing counts as not online, even though the server answered.
    /// </summary>
    public bool IsOnline => _state is CanteenConnectionState.Online or CanteenConnectionState.Unstable;
    public CanteenConnectionState State => _state;

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        var interval = _everSynced ? SyncIntervalSeconds : InitialSyncIntervalSeconds;
        // The heartbeat fires at once, while the first timed sync waits a full interval. An
        // earlier sync comes from the heartbeat trigger once a ping succeeds.
        _heartbeatTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(HeartbeatIntervalSeconds));
        _syncTimer.Change(
            TimeSpan.FromSeconds(interval),
            TimeSpan.FromSeconds(interval));
    }

    private async Task RunHeartbeatAsync()
    {
        // Callbacks overlap when a ping takes longer than 3 seconds; the later one just returns.
        if (_heartbeatBusy)
        {
            return;
        }

        _heartbeatBusy = true;
        try
        {
            var (reachable, latencyMs) = await _api.PingWithLatencyAsync().ConfigureAwait(false);
            var wasConnectivityConfirmed = _connectivityConfirmed;
            _connectivityConfirmed = reachable;
            CanteenConnectionState next;

            if (reachable)
            {
                _consecutiveFailures = 0;
                next = latencyMs >= UnstableLatencyThresholdMs
                    ? CanteenConnectionState.Unstable
                    : CanteenConnectionState.Online;
            }
            else
            {
                _consecutiveFailures++;
                next = _consecutiveFailures >= ConsecutiveFailuresForOffline
                    ? CanteenConnectionState.Offline
                    : CanteenConnectionState.Unstable;
            }

            // Before the first full sync, any result that is not Offline is shown as
            // InitialSyncing, so IsOnline stays false until the catalog has loaded once.
            if (!_everSynced && next != CanteenConnectionState.Offline)
            {
                next = CanteenConnectionState.InitialSyncing;
            }

            // Read before _state is overwritten.
            var wasOffline = _state == CanteenConnectionState.Offline;
            if (next != _state)
            {
                _state = next;
                CanteenConnectivity.UpdateState(_state);
                ConnectionStateChanged?.Invoke(_state);
            }

            // Example: two missed pings set Offline. The next success sets Online or
            // InitialSyncing and wasOffline is true, so queued items go out without waiting for
            // the timer. The second clause also fires on the first successful ping after startup.
            // The task is not awaited.
            if ((wasOffline && _state != CanteenConnectionState.Offline)
                || (!wasConnectivityConfirmed && _connectivityConfirmed))
            {
                // Bağlantı geri geldi: beklemeden senkron döngüsü (kuyruk drenajı + katalog).
                _ = RunSyncCycleAsync();
            }
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_heartbeat_failed", "Bağlantı kalp atışı sırasında beklenmeyen hata.", exception: ex);
        }
        finally
        {
            _heartbeatBusy = false;
        }
    }

    public async Task RunSyncCycleAsync()
    {
        if (_syncing)
        {
            return;
        }

        // Sync is skipped whenever the latest ping failed, even in the single-failure Unstable
        // state.
        if (!_connectivityConfirmed || _state == CanteenConnectionState.Offline)
        {
            // Katalog çekimi çevrimdışı modda atlanıyor.
            return;
        }

        // The timer and the heartbeat trigger can both pass the check above at once on pool
        // threads; the atomic exchange lets only one of them run the cycle.
        if (Interlocked.Exchange(ref _syncing, true))
        {
            return;
        }

        try
        {
            // Drain results are ignored, so a failing queue never blocks the catalog refresh.
            await RunStepAsync(0, () => DrainPendingSalesAsync());
            await RunStepAsync(1, () => DrainPendingWalletOperationsAsync());
            // Any failed catalog step ends the cycle: CatalogUpdated is not raised and _everSynced
            // is unchanged. Data from earlier steps stays replaced and later steps are untouched.
            if (!await RunStepAsync(2, async () => { var categories = await _api.GetCategoriesAsync().ConfigureAwait(false); _db.ReplaceCategories(categories); })) { return; }
            if (!await RunStepAsync(3, async () => { var products = await _api.GetProductsAsync().ConfigureAwait(false); _db.ReplaceProducts(products); })) { return; }
            if (!await RunStepAsync(4, async () => { var students = await _api.GetAllStudentsAsync().ConfigureAwait(false); _db.ReplaceStudents(students); })) { return; }
            if (!await RunStepAsync(5, async () => { var staff = await _api.GetStaffDirectoryAsync().ConfigureAwait(false); _db.ReplaceStaff(staff); })) { return; }

            CatalogUpdated?.Invoke();
            if (!_everSynced)
            {
                _everSynced = true;
                // After the first complete sync, the timer slows from 5 to 25 seconds.
                _syncTimer.Change(TimeSpan.FromSeconds(SyncIntervalSeconds), TimeSpan.FromSeconds(SyncIntervalSeconds));
            }
        }
        catch (Exception ex)
        {
            // RunStepAsync catches step exceptions itself, so this catches only errors outside the
            // steps, such as a throwing event handler.
            KioskLogger.Warning("canteen_pos_sync_failed", "Kantin POS katalog senkronu başarısız oldu; yerel önbellek korunuyor.", exception: ex);
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Marks the step InProgress, then Succeeded, or Failed with the exception message. It turns
    /// the exception into a false return, so each caller decides whether to continue.
    /// </summary>
    private async Task<bool> RunStepAsync(int index, Func<Task> action)
    {
        UpdateStep(index, CanteenSyncStepState.InProgress);
        try
        {
            await action().ConfigureAwait(false);
            UpdateStep(index, CanteenSyncStepState.Succeeded);
            return true;
        }
        catch (Exception ex)
        {
            UpdateStep(index, CanteenSyncStepState.Failed, ex.Message);
            KioskLogger.Warning("canteen_pos_sync_step_failed", "Kantin POS senkron adımı başarısız: " + _syncSteps[index].Name, exception: ex);
            return false;
        }
    }

    private async Task DrainPendingSalesAsync()
    {
        var pending = _db.GetPendingSales();
        if (pending.Count == 0)
        {
            return;
        }

        var drainedAny = false;
        foreach (var (offlineClientId, requestJson) in pending)
        {
            try
            {
                var request = JsonSerializer.Deserialize<CreateCheckoutRequestDto>(requestJson, JsonOptions);
                if (request is null)
                {
                    _db.MarkSaleFailed(offlineClientId, "Kuyruktaki satış verisi bozuk (deserialize edilemedi).");
                    continue;
                }

                // Savunmacı: cüzdan satışı kimliksizse sunucuya HİÇ gönderme.
                if (request.IsWalletPayment && !request.HasValidWalletCustomer)
                {
                    // Marked invalid rather than failed, which keeps it apart from server
                    // rejections.
                    _db.MarkSaleInvalid(offlineClientId, "Geçersiz cüzdan satışı: öğrenci veya personel kimliği yok, sunucuya gönderilmedi.");
                    KioskLogger.Warning("canteen_pos_offline_sale_invalid", "Kuyrukta kimliksiz cüzdan satışı bulundu; gönderilmedi ve geçersiz olarak işaretlendi.", new { offlineClientId });
                    continue;
                }

                var (success, _, error) = await _api.CompleteSaleAsync(request).ConfigureAwait(false);
                if (success)
                {
                    _db.MarkSaleSynced(offlineClientId);
                    drainedAny = true;
                }
                else
                {
                    // A rejection from the server is recorded, and the loop moves on to the next
                    // sale.
                    _db.MarkSaleFailed(offlineClientId, error ?? "Bilinmeyen hata");
                    KioskLogger.Warning("canteen_pos_offline_sale_sync_failed", "Kuyruktaki satış sunucuya gönderilemedi.", new { offlineClientId, error });
                }
            }
            catch (Exception ex)
            {
                // Ağ hatası: kalan satışlar kuyrukta beklemeye devam eder.
                KioskLogger.Warning("canteen_pos_offline_sale_sync_exception", "Kuyruk drenajı sırasında istisna oluştu.", new { offlineClientId }, ex);
                // Any exception stops the whole drain. This sale and all later ones stay unmarked,
                // so the next cycle retries them in order.
                break;
            }
        }

        if (drainedAny)
        {
            // Raised once per drain, and only if at least one sale was accepted.
            SalesDrained?.Invoke();
        }
    }

    private async Task DrainPendingWalletOperationsAsync()
    {
        var pending = _db.GetPendingWalletOperations();
        if (pending.Count == 0)
        {
            return;
        }

        var drainedAny = false;
        foreach (var op in pending)
        {
            try
            {
                bool success;
                string? error;

                // Any mode other than "Deposit" is treated as a deduction.
                if (op.Mode == "Deposit")
                {
                    // Only deposits pass OfflineClientId to the server; deductions send student,
                    // amount and note.
                    var resp = await _api.DepositToWalletAsync(op.StudentId, op.Amount, op.Note, true, op.OfflineClientId, default).ConfigureAwait(false);
                    success = resp.Success;
                    error = resp.Error;
                }
                else
                {
                    var resp = await _api.DeductFromWalletAsync(op.StudentId, op.Amount, op.Note ?? "Çevrimdışı düşüm").ConfigureAwait(false);
                    success = resp.Success;
                    error = resp.Error;
                }

                if (success)
                {
                    _db.MarkWalletOperationSynced(op.OfflineClientId);
                    drainedAny = true;
                }
                else
                {
                    _db.MarkWalletOperationFailed(op.OfflineClientId, error ?? "Bilinmeyen hata");
                    KioskLogger.Warning("canteen_pos_offline_wallet_sync_failed", "Kuyruktaki bakiye işlemi sunucuya gönderilemedi.", new { op.OfflineClientId, op.StudentId, op.Mode, error });
                }
            }
            catch (Exception ex)
            {
                KioskLogger.Warning("canteen_pos_offline_wallet_sync_exception", "Bakiye kuyruğu drenajı sırasında istisna oluştu.", new { op.OfflineClientId }, ex);
                // As with sales, an exception stops the drain and leaves the remaining operations
                // queued.
                break;
            }
        }

        if (drainedAny)
        {
            SalesDrained?.Invoke();
        }
    }

    public void Dispose()
    {
        _heartbeatTimer.Dispose();
        _syncTimer.Dispose();
    }
}
