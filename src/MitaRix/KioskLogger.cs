/*
 * Writes the program's log: one JSON line per entry (timestamp, level, eventName, message,
 * correlationId, properties, exception) appended to a daily file in LogFolder. Message, exception
 * text and every string inside properties are sanitised first with the same rules as the page's
 * diagnostics script: bearer tokens, token/password/secret query values and JWT-shaped strings are
 * masked. Writes are serialised by one lock, and a failing write is swallowed, so logging never
 * throws into its caller.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MitaRix;

public static class KioskLogger
{
    private static readonly object WriteLock = new();

    /// <summary>
    /// Turkish text and quotes stay readable in the file instead of being escaped to \u sequences.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private static readonly Regex BearerPattern =
        new(@"Bearer\s+[^\s,;]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SecretQueryPattern =
        new(@"([?&](?:access_token|refresh_token|token|password|secret)=)[^\s&#]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex JwtPattern =
        new(@"\beyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}(?:\.[A-Za-z0-9_-]{10,})?\b", RegexOptions.Compiled);

    /// <summary>
    /// The "logs" folder inside the app data folder; read on every write, so it follows the folder
    /// ConfigService resolves at that time.
    /// </summary>
    public static string LogFolder => Path.Combine(ConfigService.GetAppDataFolder(), "logs");

    public static void Info(string eventName, string message, object? properties = null, string? correlationId = null)
        => Write("Info", eventName, message, properties, null, correlationId);

    public static void Warning(string eventName, string message, object? properties = null, Exception? exception = null, string? correlationId = null)
        => Write("Warning", eventName, message, properties, exception, correlationId);

    public static void Error(string eventName, string message, Exception? exception = null, object? properties = null, string? correlationId = null)
        => Write("Error", eventName, message, properties, exception, correlationId);

    /// <summary>
    /// Masks secrets in a URL; the URL is otherwise kept as given.
    /// </summary>
    public static string? SanitizeUrl(string? url) => Sanitize(url);

    /// <summary>
    /// Masks secrets, then cuts the result to maxLength characters. Null stays null.
    /// </summary>
    public static string? SanitizeText(string? text, int maxLength)
    {
        string? sanitized = Sanitize(text);
        return sanitized is not null && sanitized.Length > maxLength ? sanitized[..maxLength] : sanitized;
    }

    private static string? Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        value = BearerPattern.Replace(value, "Bearer [redacted]");
        value = SecretQueryPattern.Replace(value, "$1[redacted]");
        return JwtPattern.Replace(value, "[redacted-jwt]");
    }

    private static void Write(string level, string eventName, string message, object? properties, Exception? exception, string? correlationId)
    {
        try
        {
            var entry = new JsonObject
            {
                ["timestamp"] = DateTimeOffset.Now.ToString("O"),
                ["level"] = level,
                ["eventName"] = eventName,
                ["message"] = Sanitize(message),
                ["correlationId"] = correlationId,
                ["properties"] = SanitizeNode(ToNode(properties)),
                ["exception"] = Sanitize(exception?.ToString())
            };
            string line = entry.ToJsonString(JsonOptions) + Environment.NewLine;

            lock (WriteLock)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, $"mitarix-{DateTime.Now:yyyy-MM-dd}.log"), line, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }

    /// <summary>
    /// Properties are usually anonymous objects; one that cannot be serialised is kept as its
    /// ToString text so the entry is still written.
    /// </summary>
    private static JsonNode? ToNode(object? properties)
    {
        if (properties is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.SerializeToNode(properties, properties.GetType(), JsonOptions);
        }
        catch
        {
            return JsonValue.Create(properties.ToString());
        }
    }

    /// <summary>
    /// Returns a sanitised copy: string values are masked, everything else is copied as it is.
    /// </summary>
    private static JsonNode? SanitizeNode(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.Select(pair => KeyValuePair.Create(pair.Key, SanitizeNode(pair.Value)))),
        JsonArray array => new JsonArray(array.Select(SanitizeNode).ToArray()),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => JsonValue.Create(Sanitize(value.GetValue<string>())),
        _ => node?.DeepClone()
    };
}
