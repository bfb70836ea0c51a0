/*
 * The till's local SQLite cache: categories, products, students and staff as last synced from the
 * server, plus the queues of sales and student wallet operations made while offline. There is one
 * file per tenant, school and user under the app data folder, so cashiers sharing a machine keep
 * separate caches and queues. The schema is created when the database is opened. Searches fold
 * Turkish case through CanteenSearch.Normalize, registered on every connection as an SQL function.
 * Guids are stored as text and decimals as invariant text, so both read back exactly.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MitaRix.CanteenPos;

/// <summary>Çevrimdışı kuyruktaki bir öğrenci bakiye işlemi.</summary>
public sealed record PendingWalletOperation(string OfflineClientId, Guid StudentId, decimal Amount, string Mode, string? Note);

public sealed class CanteenPosDb
{
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS categories (id TEXT PRIMARY KEY, name TEXT, icon TEXT, display_order INTEGER NOT NULL, is_active INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS products (id TEXT PRIMARY KEY, category_id TEXT, name TEXT, barcode TEXT, price TEXT NOT NULL, stock_quantity INTEGER NOT NULL, image_url TEXT, is_active INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS students (id TEXT PRIMARY KEY, first_name TEXT, last_name TEXT, student_number TEXT, classroom TEXT, card_uid TEXT COLLATE NOCASE, balance TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS staff (id TEXT NOT NULL, source_type TEXT, full_name TEXT, display_name TEXT, category TEXT, sub_detail TEXT, card_uid TEXT COLLATE NOCASE, balance TEXT NOT NULL, PRIMARY KEY (id, source_type));
        CREATE TABLE IF NOT EXISTS sync_state (name TEXT PRIMARY KEY, synced_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS pending_sales (seq INTEGER PRIMARY KEY AUTOINCREMENT, client_id TEXT NOT NULL UNIQUE, request_json TEXT NOT NULL, status TEXT NOT NULL, error TEXT, queued_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS pending_wallet_operations (seq INTEGER PRIMARY KEY AUTOINCREMENT, request_id TEXT NOT NULL UNIQUE, student_id TEXT NOT NULL, student_name TEXT, amount TEXT NOT NULL, mode TEXT NOT NULL, note TEXT, status TEXT NOT NULL, error TEXT, queued_at TEXT NOT NULL);
        """;

    private const string ProductColumns = "id, category_id, name, barcode, price, stock_quantity, image_url, is_active";
    private const string StudentColumns = "id, first_name, last_name, student_number, classroom, card_uid, balance";
    private const string StaffColumns = "id, source_type, full_name, display_name, category, sub_detail, card_uid, balance";

    private readonly string _connectionString;

    /// <summary>
    /// Opens (creating if needed) the file canteen-pos/{tenant}_{school}_{user}.db under the app
    /// data folder; characters other than letters, digits, '-' and '.' become '_'.
    /// </summary>
    public CanteenPosDb(string tenantKey, Guid? schoolId, string username)
    {
        var folder = Path.Combine(ConfigService.GetAppDataFolder(), "canteen-pos");
        Directory.CreateDirectory(folder);
        var fileName = $"{SafeName(tenantKey)}_{SafeName(schoolId?.ToString("N") ?? "none")}_{SafeName(username)}.db";
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, fileName) }.ToString();
        Execute(Schema);
    }

    public void ReplaceCategories(List<CanteenCategoryDto> categories) =>
        Replace("categories", "INSERT OR REPLACE INTO categories (id, name, icon, display_order, is_active) VALUES ($p0, $p1, $p2, $p3, $p4)",
            categories, c => [c.Id, c.Name, c.Icon, c.DisplayOrder, c.IsActive]);

    public void ReplaceProducts(List<CanteenProductDto> products) =>
        Replace("products", $"INSERT OR REPLACE INTO products ({ProductColumns}) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7)",
            products, p => [p.Id, p.CategoryId, p.Name, p.Barcode, p.Price, p.StockQuantity, p.ImageUrl, p.IsActive]);

    public void ReplaceStudents(List<StudentListItemDto> students) =>
        Replace("students", $"INSERT OR REPLACE INTO students ({StudentColumns}) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6)",
            students, s => [s.Id, s.FirstName, s.LastName, s.StudentNumber, s.Classroom, s.CardUid, s.Balance]);

    public void ReplaceStaff(List<StaffDirectoryItemDto> staff) =>
        Replace("staff", $"INSERT OR REPLACE INTO staff ({StaffColumns}) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7)",
            staff, s => [s.Id, s.SourceType, s.FullName, s.DisplayName, s.Category, s.SubDetail, s.CardUid, s.Balance]);

    /// <summary>Active categories, by display order and then name.</summary>
    public List<CanteenCategoryDto> GetCategories() =>
        Query("SELECT id, name, icon, display_order, is_active FROM categories WHERE is_active = 1 ORDER BY display_order, name",
            r => new CanteenCategoryDto
            {
                Id = r.GetGuid(0),
                Name = Text(r, 1) ?? "",
                Icon = Text(r, 2),
                DisplayOrder = r.GetInt32(3),
                IsActive = r.GetBoolean(4)
            });

    /// <summary>
    /// Active products, by name; a null category gives all categories, and the search matches the
    /// name or barcode with Turkish case folding (blank matches all).
    /// </summary>
    public List<CanteenProductDto> GetProducts(Guid? categoryId, string search) =>
        Query($"""
            SELECT {ProductColumns} FROM products
            WHERE is_active = 1 AND ($category IS NULL OR category_id = $category)
              AND ({Fold("name")} LIKE '%' || $q || '%' OR {Fold("barcode")} LIKE '%' || $q || '%')
            ORDER BY name
            """, ReadProduct, ("$category", categoryId), ("$q", CanteenSearch.Normalize(search)));

    /// <summary>The product with this exact barcode, inactive ones included (an active one wins).</summary>
    public CanteenProductDto? FindProductByBarcode(string barcode) =>
        Query($"SELECT {ProductColumns} FROM products WHERE barcode = $barcode ORDER BY is_active DESC LIMIT 1",
            ReadProduct, ("$barcode", barcode.Trim())).FirstOrDefault();

    /// <summary>The cached student with this card UID (case-insensitive), or null.</summary>
    public StudentListItemDto? FindStudentByCardUid(string cardUid) =>
        Query($"SELECT {StudentColumns} FROM students WHERE card_uid = $uid LIMIT 1", ReadStudent, ("$uid", cardUid.Trim())).FirstOrDefault();

    /// <summary>The cached staff member with this card UID (case-insensitive), or null.</summary>
    public StaffDirectoryItemDto? FindStaffByCardUid(string cardUid) =>
        Query($"SELECT {StaffColumns} FROM staff WHERE card_uid = $uid LIMIT 1", ReadStaff, ("$uid", cardUid.Trim())).FirstOrDefault();

    /// <summary>Students whose name, number or classroom contains the query, by name.</summary>
    public List<StudentListItemDto> SearchStudents(string query, int limit) =>
        Query($"""
            SELECT {StudentColumns} FROM students
            WHERE {Fold("first_name || ' ' || last_name")} LIKE '%' || $q || '%'
               OR {Fold("student_number")} LIKE '%' || $q || '%'
               OR {Fold("classroom")} LIKE '%' || $q || '%'
            ORDER BY first_name, last_name LIMIT $limit
            """, ReadStudent, ("$q", CanteenSearch.Normalize(query)), ("$limit", limit));

    /// <summary>Staff whose full or display name contains the query, by name.</summary>
    public List<StaffDirectoryItemDto> SearchStaff(string query, int limit) =>
        Query($"""
            SELECT {StaffColumns} FROM staff
            WHERE {Fold("full_name")} LIKE '%' || $q || '%' OR {Fold("display_name")} LIKE '%' || $q || '%'
            ORDER BY full_name LIMIT $limit
            """, ReadStaff, ("$q", CanteenSearch.Normalize(query)), ("$limit", limit));

    /// <summary>Adds delta (negative to lower) to the cached balance of the student, if cached.</summary>
    public void AdjustStudentBalance(Guid studentId, decimal delta)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var select = Command(connection, "SELECT balance FROM students WHERE id = $id", ("$id", studentId));
        if (select.ExecuteScalar() is string balance)
        {
            var updated = decimal.Parse(balance, CultureInfo.InvariantCulture) + delta;
            using var update = Command(connection, "UPDATE students SET balance = $balance WHERE id = $id", ("$balance", updated), ("$id", studentId));
            update.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>When the named table ("categories", "products", "students", "staff") was last replaced, in UTC; null if never.</summary>
    public DateTime? GetLastSyncedAt(string name) =>
        Query("SELECT synced_at FROM sync_state WHERE name = $name", r => (DateTime?)DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            ("$name", name)).FirstOrDefault();

    public void QueueOfflineSale(string clientId, string requestJson) =>
        Execute("INSERT INTO pending_sales (client_id, request_json, status, queued_at) VALUES ($id, $json, 'pending', $at)",
            ("$id", clientId), ("$json", requestJson), ("$at", DateTime.UtcNow));

    /// <summary>Sales still waiting to be sent, oldest first.</summary>
    public List<(string ClientId, string RequestJson)> GetPendingSales() =>
        Query("SELECT client_id, request_json FROM pending_sales WHERE status = 'pending' ORDER BY seq", r => (r.GetString(0), r.GetString(1)));

    public int GetPendingSalesCount() => CountPending("pending_sales");

    public void MarkSaleSynced(string clientId) => SetStatus("pending_sales", "client_id", clientId, "synced", null);

    /// <summary>The server refused the sale; it leaves the queue with the error kept.</summary>
    public void MarkSaleFailed(string clientId, string error) => SetStatus("pending_sales", "client_id", clientId, "failed", error);

    /// <summary>The sale was never sent because it is not valid; it leaves the queue with the reason kept.</summary>
    public void MarkSaleInvalid(string clientId, string error) => SetStatus("pending_sales", "client_id", clientId, "invalid", error);

    public void QueueOfflineWalletOperation(string requestId, Guid studentId, string studentName, decimal amount, string mode, string? note) =>
        Execute("""
            INSERT INTO pending_wallet_operations (request_id, student_id, student_name, amount, mode, note, status, queued_at)
            VALUES ($id, $student, $name, $amount, $mode, $note, 'pending', $at)
            """, ("$id", requestId), ("$student", studentId), ("$name", studentName), ("$amount", amount), ("$mode", mode), ("$note", note), ("$at", DateTime.UtcNow));

    /// <summary>Wallet operations still waiting to be sent, oldest first.</summary>
    public List<PendingWalletOperation> GetPendingWalletOperations() =>
        Query("SELECT request_id, student_id, amount, mode, note FROM pending_wallet_operations WHERE status = 'pending' ORDER BY seq",
            r => new PendingWalletOperation(r.GetString(0), r.GetGuid(1), r.GetDecimal(2), r.GetString(3), Text(r, 4)));

    public int GetPendingWalletOperationsCount() => CountPending("pending_wallet_operations");

    public void MarkWalletOperationSynced(string requestId) => SetStatus("pending_wallet_operations", "request_id", requestId, "synced", null);

    /// <summary>The server refused the operation; it leaves the queue with the error kept.</summary>
    public void MarkWalletOperationFailed(string requestId, string error) => SetStatus("pending_wallet_operations", "request_id", requestId, "failed", error);

    private static string SafeName(string value) =>
        string.Concat(value.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_'));

    /// <summary>SQL that folds a column (null as empty) with the registered Turkish folding function.</summary>
    private static string Fold(string column) => $"{CanteenSearch.SqliteFunctionName}(coalesce({column}, ''))";

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        connection.CreateFunction<string, string>(CanteenSearch.SqliteFunctionName, CanteenSearch.Normalize, isDeterministic: true);
        return connection;
    }

    /// <summary>A command on the connection (and its open transaction) with the values bound as parameters.</summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, DbValue(value));
        }
        return command;
    }

    /// <summary>Guids and dates as text, decimals as invariant text, null as NULL.</summary>
    private static object DbValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid => guid.ToString(),
        decimal number => number.ToString(CultureInfo.InvariantCulture),
        DateTime time => time.ToString("O", CultureInfo.InvariantCulture),
        _ => value
    };

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        using var connection = Open();
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(read(reader));
        }
        return rows;
    }

    /// <summary>
    /// In one transaction: deletes every row of the table, inserts the items (values as $p0, $p1, …)
    /// and records the sync time under the table's name.
    /// </summary>
    private void Replace<T>(string table, string insertSql, List<T> items, Func<T, object?[]> values)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var delete = Command(connection, $"DELETE FROM {table}"))
        {
            delete.ExecuteNonQuery();
        }
        using var insert = Command(connection, insertSql);
        foreach (var item in items)
        {
            insert.Parameters.Clear();
            var row = values(item);
            for (var i = 0; i < row.Length; i++)
            {
                insert.Parameters.AddWithValue($"$p{i}", DbValue(row[i]));
            }
            insert.ExecuteNonQuery();
        }
        using var stamp = Command(connection, "INSERT OR REPLACE INTO sync_state (name, synced_at) VALUES ($name, $at)", ("$name", table), ("$at", DateTime.UtcNow));
        stamp.ExecuteNonQuery();
        transaction.Commit();
    }

    private int CountPending(string table)
    {
        using var connection = Open();
        using var command = Command(connection, $"SELECT COUNT(*) FROM {table} WHERE status = 'pending'");
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private void SetStatus(string table, string idColumn, string id, string status, string? error) =>
        Execute($"UPDATE {table} SET status = $status, error = $error WHERE {idColumn} = $id", ("$status", status), ("$error", error), ("$id", id));

    private static string? Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    private static CanteenProductDto ReadProduct(SqliteDataReader r) => new()
    {
        Id = r.GetGuid(0),
        CategoryId = r.IsDBNull(1) ? null : r.GetGuid(1),
        Name = Text(r, 2) ?? "",
        Barcode = Text(r, 3),
        Price = r.GetDecimal(4),
        StockQuantity = r.GetInt32(5),
        ImageUrl = Text(r, 6),
        IsActive = r.GetBoolean(7)
    };

    private static StudentListItemDto ReadStudent(SqliteDataReader r) => new()
    {
        Id = r.GetGuid(0),
        FirstName = Text(r, 1) ?? "",
        LastName = Text(r, 2) ?? "",
        StudentNumber = Text(r, 3) ?? "",
        Classroom = Text(r, 4),
        CardUid = Text(r, 5),
        Balance = r.GetDecimal(6)
    };

    private static StaffDirectoryItemDto ReadStaff(SqliteDataReader r) => new()
    {
        Id = r.GetGuid(0),
        SourceType = Text(r, 1) ?? "",
        FullName = Text(r, 2) ?? "",
        DisplayName = Text(r, 3) ?? "",
        Category = Text(r, 4) ?? "",
        SubDetail = Text(r, 5) ?? "",
        CardUid = Text(r, 6),
        Balance = r.GetDecimal(7)
    };
}
