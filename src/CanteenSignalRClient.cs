/*
 * Connects to the server's tracking hub and turns each card-scan broadcast into a card UID, raised
 * through CardScanReceived. Empty UIDs and scans tagged with another school are dropped. Both hub
 * methods share one handler, which parses the raw JSON itself, so a malformed payload is logged
 * rather than thrown. Call StartAsync once after subscribing; connection failures and closures are
 * only logged and never reach the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace MitaRix.CanteenPos;

/// <summary>
/// Listens on the tracking hub for card-scan broadcasts (ReceiveCardScan and ReceiveStaffCardScan)
/// and raises <see cref="CardScanReceived"/> with the scanned card UID.
/// Reconnects automatically after a fixed series of delays.
/// </summary>
public sealed class CanteenSignalRClient : IAsyncDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so a camelCase cardUid in the payload
    /// fills CardUid.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HubConnection _connection;
    /// <summary>
    /// Null turns the school filter off, and every scan is passed on.
    /// </summary>
    private readonly Guid? _schoolId;

    public event Action<string>? CardScanReceived;

    public CanteenSignalRClient(string apiBaseUrl, Func<Task<string?>> accessTokenProvider, Guid? schoolId)
    {
        _schoolId = schoolId;

        // TrimEnd keeps a base URL that ends in '/' from producing a double slash before hubs.
        var hubUrl = apiBaseUrl.TrimEnd('/') + "/hubs/tracking";
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                options.AccessTokenProvider = accessTokenProvider;
            })
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30)
            })
            .Build();

        _connection.On<JsonElement>("ReceiveCardScan", HandleScanPayload);
        _connection.On<JsonElement>("ReceiveStaffCardScan", HandleScanPayload);

        // Raised only once the connection is given up, including after the last reconnect delay
        // fails; ex is null on a normal stop.
        _connection.Closed += ex =>
        {
            KioskLogger.Warning(
                "canteen_pos_signalr_closed",
                "Kantin POS SignalR bağlantısı kapandı.",
                null,
                ex);
            return Task.CompletedTask;
        };
    }

    private void HandleScanPayload(JsonElement payload)
    {
        try
        {
            var broadcast = JsonSerializer.Deserialize<CardScanBroadcastDto>(payload.GetRawText(), JsonOptions);
            if (broadcast is null || string.IsNullOrWhiteSpace(broadcast.CardUid))
            {
                return;
            }

            // Tenant isolation: only surface scans belonging to this POS's school.
            if (_schoolId is { } expectedSchool)
            {
                // A broadcast with no SchoolId still passes. Only a differing school is dropped:
                // with A expected, a broadcast from B is dropped.
                if (broadcast.SchoolId is { } broadcastSchool && broadcastSchool != expectedSchool)
                {
                    return;
                }
            }

            // Subscribers run on the hub's callback thread. An exception they throw lands in the
            // catch below and is logged as a parse failure.
            CardScanReceived?.Invoke(broadcast.CardUid);
        }
        catch (Exception ex)
        {
            KioskLogger.Warning(
                "canteen_pos_signalr_payload_parse_failed",
                "SignalR kart okutma yayını ayrıştırılamadı.",
                null,
                ex);
        }
    }

    public async Task StartAsync()
    {
        try
        {
            // Automatic reconnect covers only drops after a successful start, so a failed start
            // leaves the client offline until StartAsync is called again.
            await _connection.StartAsync();
        }
        catch (Exception ex)
        {
            KioskLogger.Warning(
                "canteen_pos_signalr_start_failed",
                "Kantin POS SignalR bağlantısı kurulamadı; yerel kart okutma etkilenmeden çalışmaya devam ediyor.",
                null,
                ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync();
    }
}
