/*
 * Reads and writes the program's config.json in the app data folder. Load keeps the result in a
 * cache until Save replaces it or ClearCache drops it; a missing or unreadable file gives the
 * defaults of AppConfig. The app data folder is under LocalApplicationData unless the environment
 * variable MITARIX_APPDATA names another folder (used by tests).
 */
using System.IO;
using System.Text.Json;

namespace MitaRix;

public static class ConfigService
{
    private static readonly object CacheLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static AppConfig? _cached;

    /// <summary>
    /// Returns the cached config, reading the file on the first call after start or ClearCache.
    /// </summary>
    public static AppConfig Load()
    {
        lock (CacheLock)
        {
            if (_cached is not null)
            {
                return _cached;
            }

            string path = GetConfigPath();
            try
            {
                _cached = File.Exists(path)
                    ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions) ?? new AppConfig()
                    : new AppConfig();
            }
            catch (Exception ex)
            {
                KioskLogger.Warning("config_load_failed", "Ayar dosyası okunamadı; varsayılan ayarlar kullanılıyor.", exception: ex);
                _cached = new AppConfig();
            }

            return _cached;
        }
    }

    /// <summary>
    /// Writes the config as indented JSON and makes it the cached config. Write errors are thrown
    /// to the caller.
    /// </summary>
    public static void Save(AppConfig config)
    {
        lock (CacheLock)
        {
            File.WriteAllText(GetConfigPath(), JsonSerializer.Serialize(config, JsonOptions));
            _cached = config;
        }
    }

    /// <summary>
    /// Makes the next Load read the file again.
    /// </summary>
    public static void ClearCache()
    {
        lock (CacheLock)
        {
            _cached = null;
        }
    }

    /// <summary>
    /// Returns the program's data folder, creating it when missing.
    /// </summary>
    public static string GetAppDataFolder()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MitaRix");
        folder = Environment.GetEnvironmentVariable("MITARIX_APPDATA") is { Length: > 0 } overridden ? overridden : folder;
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string GetConfigPath() => Path.Combine(GetAppDataFolder(), "config.json");
}
