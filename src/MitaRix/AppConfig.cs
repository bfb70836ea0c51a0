/*
 * The program's settings as stored in config.json. Defaults suit a fresh kiosk: no school yet,
 * settings dialog allowed so the school can be entered, automatic updates on, everything else off.
 * EffectiveUrl and EffectiveDisplayTitle are computed from the school fields and not stored.
 */
using System.Text.Json.Serialization;

namespace MitaRix;

public sealed class AppConfig
{
    /// <summary>
    /// The school's subdomain under the vendor's domain, e.g. "ornekokul".
    /// </summary>
    public string Subdomain { get; set; } = string.Empty;

    /// <summary>
    /// A full address that replaces the subdomain address when set.
    /// </summary>
    public string CustomUrl { get; set; } = string.Empty;

    public bool AllowDomainSettings { get; set; } = true;
    public bool AllowDevTools { get; set; }
    public bool AllowDiagnosticsFolder { get; set; }
    public bool ShowKioskControls { get; set; }
    public bool LogAllWebRequests { get; set; }
    public bool AutoUpdate { get; set; } = true;

    /// <summary>
    /// Blank means the published update manifest.
    /// </summary>
    public string UpdateUrl { get; set; } = string.Empty;

    /// <summary>
    /// The food database the till looks barcodes up in.
    /// </summary>
    public string FoodDatabaseUrl { get; set; } = "https://world.openfoodfacts.org/";

    /// <summary>
    /// Blank means the default printer.
    /// </summary>
    public string CanteenPosPrinterName { get; set; } = string.Empty;

    /// <summary>
    /// The school's site: CustomUrl when set, else the subdomain under the vendor's domain.
    /// </summary>
    [JsonIgnore]
    public string EffectiveUrl => string.IsNullOrWhiteSpace(CustomUrl)
        ? $"https://{Subdomain?.Trim()}.kiosk-vendor.example"
        : CustomUrl.Trim();

    /// <summary>
    /// The custom address's host, else the subdomain, else the program name.
    /// </summary>
    [JsonIgnore]
    public string EffectiveDisplayTitle =>
        !string.IsNullOrWhiteSpace(CustomUrl) && Uri.TryCreate(CustomUrl.Trim(), UriKind.Absolute, out var uri) ? uri.Host
        : !string.IsNullOrWhiteSpace(Subdomain) ? Subdomain.Trim()
        : "MitaRix";
}
