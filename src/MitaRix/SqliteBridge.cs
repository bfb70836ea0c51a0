/*
 * Host object "schoolySqlite" for page script: runs statements and queries against a local SQLite
 * file. Values come as a JSON object of parameters ({"$id": 1} or {"id": 1}) and are bound as
 * SqliteParameters, never spliced into the SQL text; a name without a prefix is bound as $name,
 * @name and :name. A failing statement is logged and its exception is thrown back to
 * script, where the call's promise is rejected.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MitaRix;

[ClassInterface(ClassInterfaceType.AutoDual)]
[ComVisible(true)]
public class SqliteBridge
{
    private readonly string _connectionString;

    /// <summary>
    /// Null uses page-data.db in the app data folder.
    /// </summary>
    public SqliteBridge(string? databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath ?? Path.Combine(ConfigService.GetAppDataFolder(), "page-data.db")
        }.ToString();
    }

    /// <summary>
    /// Runs a statement and returns the number of rows it changed.
    /// </summary>
    public int Execute(string sql, string? parametersJson = null)
        => Run(sql, parametersJson, command => command.ExecuteNonQuery());

    /// <summary>
    /// Runs a query and returns its rows as a JSON array of objects keyed by column name.
    /// </summary>
    public string Query(string sql, string? parametersJson = null)
        => Run(sql, parametersJson, command =>
        {
            var rows = new List<Dictionary<string, object?>>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
            return JsonSerializer.Serialize(rows);
        });

    private T Run<T>(string sql, string? parametersJson, Func<SqliteCommand, T> run)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            if (!string.IsNullOrWhiteSpace(parametersJson))
            {
                using var document = JsonDocument.Parse(parametersJson);
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // A name without a prefix is bound under each prefix; the ones the SQL does not
                    // use are ignored.
                    var names = property.Name.Length > 0 && "$@:".Contains(property.Name[0])
                        ? new[] { property.Name }
                        : new[] { "$" + property.Name, "@" + property.Name, ":" + property.Name };
                    foreach (var name in names)
                    {
                        command.Parameters.AddWithValue(name, ToValue(property.Value));
                    }
                }
            }
            return run(command);
        }
        catch (Exception ex)
        {
            KioskLogger.Warning("sqlite_bridge_failed", "Sayfanın SQLite komutu çalıştırılamadı.",
                new { sql = KioskLogger.SanitizeText(sql, 1000) }, ex);
            throw;
        }
    }

    private static object ToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!,
        JsonValueKind.Number => element.TryGetInt64(out long integer) ? integer : (object)element.GetDouble(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
        _ => element.GetRawText()
    };
}
