/*
 * Opens a SignalR connection to the API's /hubs/tracking endpoint using the caller's token
 * provider and routes both card-scan messages through one handler. That handler raises
 * CardScanReceived with the card UID when the scan is not from another school. StartAsync must be
 * called to connect, and DisposeAsync tears the connection down.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace MitaRix.CanteenPos;

/// <summary>
/// API'nin tracking hub'ına bağlanıp "ReceiveCardScan" ve "ReceiveStaffCardScan"
/// yayınlarını dinler; gelen kart okutmalarını <see cref="CardScanReceived"/> ile bildirir.
/// </summary>
public sealed class CanteenSignalRClient : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HubConnection _connection;
    private readonly Guid? _schoolId;

    public event Action<string>? CardScanReceived;

    public CanteenSignalRClient(string apiBaseUrl, Func<Task<string?>> accessTokenProvider, Guid? schoolId)
    {
        _schoolId = schoolId;
        var hubUrl = apiBaseUrl.TrimEnd('/') + "/hubs/tracking";
        // After a dropped connection, reconnect attempts wait 0, 2, 5, 10 and 30 seconds. Once
        // those five attempts fail, SignalR stops retrying and the Closed handler below logs it.
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                options.AccessTokenProvider = accessTokenProvider;
            })
            .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)])
            .Build();

        _connection.On<JsonElement>("ReceiveCardScan", HandleScanPayload);
        _connection.On<JsonElement>("ReceiveStaffCardScan", HandleScanPayload);
        _connection.Closed += ex =>
        {
            KioskLogger.Warning("canteen_pos_signalr_closed", "Kantin POS SignalR bağlantısı kapandı.", exception: ex);
            return Task.CompletedTask;
        };
    }

    private void HandleScanPayload(JsonElement payload)
    {
        try
        {
            // The payload is re-parsed with web defaults, so camelCase JSON names map onto the
            // DTO; a scan without a card UID is dropped.
            var dto = JsonSerializer.Deserialize<CardScanBroadcastDto>(payload.GetRawText(), JsonOptions);
            if (dto is null || string.IsNullOrWhiteSpace(dto.CardUid))
            {
                return;
            }

            // Başka bir okula ait yayınları atla; okul bilgisi bilinmiyorsa yayını kabul et.
            if (_schoolId.HasValue && dto.SchoolId.HasValue && dto.SchoolId.Value != _schoolId.Value)
            {
                return;
            }

            // SignalR invokes this handler off the UI thread, so subscribers that touch WPF
            // controls have to marshal through the dispatcher.
            CardScanReceived?.Invoke(dto.CardUid);
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_signalr_payload_parse_failed", "SignalR kart okutma yayını ayrıştırılamadı.", exception: ex);
        }
    }

    public async Task StartAsync()
    {
        try
        {
            // A failure here is only logged; automatic reconnect applies only to a connection that
            // was once established, so a failed start leaves the client disconnected.
            await _connection.StartAsync();
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("canteen_pos_signalr_start_failed", "Kantin POS SignalR bağlantısı kurulamadı; yerel kart okutma etkilenmeden çalışmaya devam ediyor.", exception: ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync();
    }
}
