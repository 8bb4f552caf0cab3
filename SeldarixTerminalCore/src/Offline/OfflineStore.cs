/*
 * Keeps the terminal's data in a local SQLite file: key/value settings, product and discount-type
 * replicas, a queue of sales awaiting upload, and a history of completed transactions. The
 * constructor creates the folder, switches the database to WAL and creates any missing tables and
 * indexes. After that, each public method opens its own connection from the stored connection
 * string and disposes it before returning. Queued sales are numbered by NextOfflineRef, added by
 * Enqueue, read oldest first by PendingSales, and then either removed by RemoveQueued or kept with
 * a counted failure by RecordAttempt. History rows are written by SaveTransaction and later
 * re-keyed by MarkTransactionSynced; RecentTransactions and TransactionCount build their WHERE
 * clause through the same Filter so pages and totals agree.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Seldarix.Terminal.Core.Offline;

/// <summary>
/// A sale captured while disconnected, awaiting upload.
/// </summary>
public class QueuedSale
{
    /// <summary>
    /// The sale_queue row id; RemoveQueued and RecordAttempt take this value to find the row.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Key sent with the upload so a retried sale is not recorded twice.
    /// </summary>
    public string IdempotencyKey { get; init; } = "";
    /// <summary>
    /// Reference from NextOfflineRef, shown to the user until the server assigns its own.
    /// </summary>
    public string OfflineRef { get; init; } = "";
    public string PayloadJson { get; init; } = "";
    /// <summary>
    /// Stored as text in the total_amount column and read back with GetDecimal.
    /// </summary>
    public decimal TotalAmount { get; init; }
    /// <summary>
    /// Parsed by ParseUtc, so its Kind is Utc.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// Number of upload tries so far; LastError holds the most recent failure text, if any.
    /// </summary>
    public int Attempts { get; init; }
    public string? LastError { get; init; }
}

/// <summary>
/// A completed transaction retained for recall / offline reprint.
/// </summary>
public class CachedTransaction
{
    /// <summary>
    /// The transactions row id; it also breaks ties in the newest-first ordering when two rows
    /// share a timestamp.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Holds the offline reference until MarkTransactionSynced replaces it with the reference
    /// passed in.
    /// </summary>
    public string Reference { get; init; } = "";
    /// <summary>
    /// MarkTransactionSynced matches on this key; a row saved with null here never matches, because
    /// NULL compares unequal to any value in SQL.
    /// </summary>
    public string? IdempotencyKey { get; init; }
    public string? CustomerName { get; init; }
    public decimal TotalAmount { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// False while the transaction has not yet reached the server.
    /// </summary>
    public bool Synced { get; init; }

    /// <summary>
    /// Defaults to a sale when no kind was recorded.
    /// </summary>
    public string Kind { get; init; } = "sale";

    public string? Cashier { get; init; }

    /// <summary>Full receipt snapshot for lines + reprint.</summary>
    public string PayloadJson { get; init; } = "";

    /// <summary>Serialized delivery destination.</summary>
    public string? DeliveryJson { get; init; }

    /// <summary>Serialized receipt invoice info.</summary>
    public string? InvoiceJson { get; init; }
}

/// <summary>
/// The terminal's local SQLite database: a key/value <c>meta</c> table (keys in
/// <see cref="OfflineKeys"/>), the product and discount-type replicas, the queue of sales
/// awaiting upload and the history of completed transactions. The schema is created on first
/// open.
/// </summary>
public class OfflineStore
{
    /// <summary>
    /// The only state the instance holds; no connection is kept open between calls.
    /// </summary>
    private readonly string _connectionString;

    public OfflineStore(string databasePath)
    {
        // Resolving the full path first means a bare file name still yields its containing folder,
        // not an empty string.
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(directory))
        {
            // CreateDirectory does nothing if the folder already exists, so reopening the same
            // path is harmless.
            System.IO.Directory.CreateDirectory(directory);
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();

        // Schema setup runs once per construction on a connection of its own. Every CREATE uses IF
        // NOT EXISTS, so an existing database keeps its tables and data, and existing tables are
        // not altered.
        using var connection = Open();
        // WAL mode is stored in the database file itself, so it stays on for every later
        // connection opened by Open.
        Execute(connection, "PRAGMA journal_mode=WAL;");
        Execute(connection, """
            CREATE TABLE IF NOT EXISTS meta (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS products (
                id TEXT PRIMARY KEY,
                json TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS discount_types (
                id TEXT PRIMARY KEY,
                json TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS sale_queue (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                idempotency_key TEXT NOT NULL UNIQUE,
                offline_ref TEXT NOT NULL,
                payload_json TEXT NOT NULL,
                total_amount TEXT NOT NULL,
                created_at TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_error TEXT
            );
            CREATE TABLE IF NOT EXISTS transactions (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                reference TEXT NOT NULL,
                kind TEXT NOT NULL DEFAULT 'sale',
                idempotency_key TEXT,
                customer_name TEXT,
                total_amount TEXT NOT NULL,
                created_at TEXT NOT NULL,
                synced INTEGER NOT NULL,
                cashier TEXT,
                payload_json TEXT NOT NULL,
                delivery_json TEXT,
                invoice_json TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_transactions_created_at ON transactions (created_at);
            CREATE INDEX IF NOT EXISTS ix_transactions_idempotency_key ON transactions (idempotency_key);
            """);
    }

    // ---- meta ---------------------------------------------------------------

    public string? GetValue(string key)
    {
        // Returns null both when the key is absent, because ExecuteScalar yields no value, and
        // when the stored value is not text.
        using var connection = Open();
        using var command = Command(connection, "SELECT value FROM meta WHERE key = $key;", ("$key", key));
        return command.ExecuteScalar() as string;
    }

    public void SetValue(string key, string value)
    {
        using var connection = Open();
        // Upsert on the primary key, so setting an existing key replaces its value instead of
        // failing.
        using var command = Command(connection,
            "INSERT INTO meta (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value;",
            ("$key", key), ("$value", value));
        command.ExecuteNonQuery();
    }

    public void RemoveValue(string key)
    {
        using var connection = Open();
        // Deleting a key that does not exist affects zero rows and raises no error.
        using var command = Command(connection, "DELETE FROM meta WHERE key = $key;", ("$key", key));
        command.ExecuteNonQuery();
    }

    // ---- catalog replicas ------------------------------------------------------

    public List<string> LoadAllProducts() => LoadAll("products");
    /// <summary>
    /// Each catalog method maps to one private helper that takes a fixed table name.
    /// </summary>
    public void UpsertProducts(IEnumerable<(string Id, string Json)> rows) => Upsert("products", rows);
    public void DeleteProducts(IEnumerable<string> ids) => Delete("products", ids);
    public void ClearProducts() => Clear("products");

    public List<string> LoadAllDiscountTypes() => LoadAll("discount_types");
    public void UpsertDiscountTypes(IEnumerable<(string Id, string Json)> rows) => Upsert("discount_types", rows);
    public void DeleteDiscountTypes(IEnumerable<string> ids) => Delete("discount_types", ids);
    public void ClearDiscountTypes() => Clear("discount_types");

    // ---- sale queue -------------------------------------------------------------

    /// <summary>
    /// The reference the next queued sale is shown under until the server numbers it. It follows
    /// the queue's own id sequence, so it is never reused on this device even after sales leave
    /// the queue.
    /// </summary>
    public string NextOfflineRef()
    {
        using var connection = Open();
        // sqlite_sequence holds the highest AUTOINCREMENT id used so far. For example, seq 41
        // gives 42 and "OFF-000042", and a table that has never had a row gives 1 and
        // "OFF-000001". The value is read, not reserved, so two calls before an Enqueue return the
        // same text.
        using var command = Command(connection,
            "SELECT COALESCE((SELECT seq FROM sqlite_sequence WHERE name = 'sale_queue'), 0) + 1;");
        var next = Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        // D6 pads to at least six digits; larger numbers simply grow longer.
        return "OFF-" + next.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Enqueue(string idempotencyKey, string offlineRef, string payloadJson, decimal totalAmount)
    {
        using var connection = Open();
        // idempotency_key is UNIQUE in sale_queue, so enqueueing the same key twice makes the
        // insert fail with a constraint error rather than adding a duplicate. Attempts starts at
        // the column default of 0.
        using var command = Command(connection, """
            INSERT INTO sale_queue (idempotency_key, offline_ref, payload_json, total_amount, created_at)
            VALUES ($key, $ref, $payload, $total, $created);
            """,
            ("$key", idempotencyKey), ("$ref", offlineRef), ("$payload", payloadJson),
            ("$total", totalAmount), ("$created", FormatUtc(DateTime.UtcNow)));
        command.ExecuteNonQuery();
    }

    public int PendingCount()
    {
        using var connection = Open();
        using var command = Command(connection, "SELECT COUNT(*) FROM sale_queue;");
        // SQLite returns COUNT as a 64-bit integer, so it is converted to int here.
        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Queued sales, oldest first.</summary>
    public List<QueuedSale> PendingSales()
    {
        using var connection = Open();
        // AUTOINCREMENT ids only increase, so ordering by id gives insertion order.
        using var command = Command(connection, """
            SELECT id, idempotency_key, offline_ref, payload_json, total_amount, created_at, attempts, last_error
            FROM sale_queue ORDER BY id;
            """);
        using var reader = command.ExecuteReader();
        var sales = new List<QueuedSale>();
        while (reader.Read())
        {
            sales.Add(new QueuedSale
            {
                Id = reader.GetInt64(0),
                IdempotencyKey = reader.GetString(1),
                OfflineRef = reader.GetString(2),
                PayloadJson = reader.GetString(3),
                TotalAmount = reader.GetDecimal(4),
                CreatedAtUtc = ParseUtc(reader.GetString(5)),
                Attempts = reader.GetInt32(6),
                LastError = NullableString(reader, 7),
            });
        }

        return sales;
    }

    /// <summary>Drops a queued sale once the server has recorded it.</summary>
    public void RemoveQueued(long id)
    {
        using var connection = Open();
        // Removing an id that is already gone affects zero rows without error.
        using var command = Command(connection, "DELETE FROM sale_queue WHERE id = $id;", ("$id", id));
        command.ExecuteNonQuery();
    }

    /// <summary>Counts a failed upload try and keeps its error; the sale stays queued.</summary>
    public void RecordAttempt(long id, string error)
    {
        using var connection = Open();
        // The increment happens inside SQL, so it does not depend on an Attempts value the caller
        // read earlier. An unknown id updates nothing.
        using var command = Command(connection,
            "UPDATE sale_queue SET attempts = attempts + 1, last_error = $error WHERE id = $id;",
            ("$id", id), ("$error", error));
        command.ExecuteNonQuery();
    }

    // ---- transaction history ------------------------------------------------------

    public void SaveTransaction(string reference, string kind, string? idempotencyKey, string? customerName,
        decimal totalAmount, bool synced, string payloadJson, string? cashier, string? deliveryJson,
        string? invoiceJson)
    {
        using var connection = Open();
        // created_at is stamped here in UTC text. The synced flag is stored as an integer and read
        // back by ReadTransaction with GetBoolean.
        using var command = Command(connection, """
            INSERT INTO transactions (reference, kind, idempotency_key, customer_name, total_amount, created_at,
                synced, cashier, payload_json, delivery_json, invoice_json)
            VALUES ($reference, $kind, $key, $customer, $total, $created, $synced, $cashier, $payload,
                $delivery, $invoice);
            """,
            ("$reference", reference), ("$kind", kind), ("$key", idempotencyKey), ("$customer", customerName),
            ("$total", totalAmount), ("$created", FormatUtc(DateTime.UtcNow)), ("$synced", synced),
            ("$cashier", cashier), ("$payload", payloadJson), ("$delivery", deliveryJson),
            ("$invoice", invoiceJson));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Newest first. <paramref name="search"/> matches part of the reference or customer name,
    /// ignoring case; <paramref name="kind"/> "pos" keeps everything that is not an order, any
    /// other value keeps that kind; <paramref name="from"/> is inclusive and <paramref name="to"/>
    /// exclusive, both local times.
    /// </summary>
    public List<CachedTransaction> RecentTransactions(int take, int skip, string? search = null,
        string? kind = null, DateTime? from = null, DateTime? to = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Filter adds its parameters to this same command while the text is built, so the returned
        // clause and its parameter values always belong together.
        command.CommandText = $"""
            SELECT id, reference, idempotency_key, customer_name, total_amount, created_at, synced, kind,
                cashier, payload_json, delivery_json, invoice_json
            FROM transactions {Filter(command, search, kind, from, to)}
            ORDER BY created_at DESC, id DESC
            LIMIT $take OFFSET $skip;
            """;
        command.Parameters.AddWithValue("$take", take);
        command.Parameters.AddWithValue("$skip", skip);
        using var reader = command.ExecuteReader();
        var rows = new List<CachedTransaction>();
        while (reader.Read())
        {
            rows.Add(ReadTransaction(reader));
        }

        return rows;
    }

    public int TransactionCount(string? search = null, string? kind = null, DateTime? from = null,
        DateTime? to = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Uses the same Filter call as RecentTransactions, so the count covers exactly the rows
        // those pages walk through.
        command.CommandText = $"SELECT COUNT(*) FROM transactions {Filter(command, search, kind, from, to)};";
        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Marks the history row saved under <paramref name="idempotencyKey"/> as uploaded and
    /// re-keys it to <paramref name="reference"/>.
    /// </summary>
    public void MarkTransactionSynced(string idempotencyKey, string reference)
    {
        using var connection = Open();
        // idempotency_key is not unique in transactions, so every history row carrying the key is
        // updated. If no row carries it, nothing changes.
        using var command = Command(connection,
            "UPDATE transactions SET synced = 1, reference = $reference WHERE idempotency_key = $key;",
            ("$key", idempotencyKey), ("$reference", reference));
        command.ExecuteNonQuery();
    }

    // ---- helpers -----------------------------------------------------------------

    private SqliteConnection Open()
    {
        // Each call gets its own connection, which the caller disposes through its using
        // declaration.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null values become DBNull so nullable columns receive SQL NULL. Other types are
            // inferred from the value by AddWithValue.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = Command(connection, sql);
        command.ExecuteNonQuery();
    }

    // Table names below come only from this class, never from callers.
    private List<string> LoadAll(string table)
    {
        using var connection = Open();
        using var command = Command(connection, $"SELECT json FROM {table};");
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            rows.Add(reader.GetString(0));
        }

        return rows;
    }

    private void Upsert(string table, IEnumerable<(string Id, string Json)> rows)
    {
        using var connection = Open();
        // All rows are written inside one transaction, so the batch commits together. If an
        // exception stops the loop, disposing the transaction without Commit rolls back the rows
        // already written.
        using var transaction = connection.BeginTransaction();
        using var command = Command(connection,
            $"INSERT INTO {table} (id, json) VALUES ($id, $json) ON CONFLICT(id) DO UPDATE SET json = excluded.json;");
        // The parameters are created once and only their values change for each row, so one
        // prepared statement serves the whole batch.
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var json = command.Parameters.Add("$json", SqliteType.Text);
        foreach (var row in rows)
        {
            id.Value = row.Id;
            json.Value = row.Json;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    private void Delete(string table, IEnumerable<string> ids)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = Command(connection, $"DELETE FROM {table} WHERE id = $id;");
        var id = command.Parameters.Add("$id", SqliteType.Text);
        // Ids with no matching row delete nothing; an empty sequence commits an empty transaction.
        foreach (var value in ids)
        {
            id.Value = value;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    private void Clear(string table)
    {
        using var connection = Open();
        // A single statement without an explicit transaction, so it applies completely or not at
        // all.
        Execute(connection, $"DELETE FROM {table};");
    }

    /// <summary>Builds the WHERE clause shared by the history page and its count.</summary>
    private static string Filter(SqliteCommand command, string? search, string? kind, DateTime? from, DateTime? to)
    {
        var conditions = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The same $search parameter feeds both LIKE tests. By default SQLite's LIKE ignores
            // case only for ASCII letters.
            conditions.Add(@"(reference LIKE $search ESCAPE '\' OR customer_name LIKE $search ESCAPE '\')");
            // Backslash is escaped first so the backslashes added for % and _ are not doubled. For
            // example, 50%_a becomes %50\%\_a% and matches those characters literally.
            var escaped = search.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
            command.Parameters.AddWithValue("$search", "%" + escaped + "%");
        }

        if (kind == "pos")
        {
            // The kind column is NOT NULL, so this keeps every row whose kind is anything except
            // order.
            conditions.Add("kind <> 'order'");
        }
        else if (!string.IsNullOrEmpty(kind))
        {
            conditions.Add("kind = $kind");
            command.Parameters.AddWithValue("$kind", kind);
        }

        if (from != null)
        {
            conditions.Add("created_at >= $from");
            // Bounds are converted to UTC and written in the same format as created_at, so the
            // text comparisons in SQL match time order.
            command.Parameters.AddWithValue("$from", FormatUtc(from.Value.ToUniversalTime()));
        }

        if (to != null)
        {
            conditions.Add("created_at < $to");
            command.Parameters.AddWithValue("$to", FormatUtc(to.Value.ToUniversalTime()));
        }

        // With no conditions an empty string is returned, and the query runs unfiltered.
        return conditions.Count == 0 ? "" : "WHERE " + string.Join(" AND ", conditions);
    }

    /// <summary>
    /// Column ordinals must match the SELECT list in RecentTransactions; changing one without the
    /// other misreads fields.
    /// </summary>
    private static CachedTransaction ReadTransaction(DbDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Reference = reader.GetString(1),
        IdempotencyKey = NullableString(reader, 2),
        CustomerName = NullableString(reader, 3),
        TotalAmount = reader.GetDecimal(4),
        CreatedAtUtc = ParseUtc(reader.GetString(5)),
        Synced = reader.GetBoolean(6),
        Kind = reader.GetString(7),
        Cashier = NullableString(reader, 8),
        PayloadJson = reader.GetString(9),
        DeliveryJson = NullableString(reader, 10),
        InvoiceJson = NullableString(reader, 11),
    };

    /// <summary>
    /// Checks for NULL first, because GetString cannot read a NULL column.
    /// </summary>
    private static string? NullableString(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    // Fixed-width round-trip UTC text, so string order in SQL is time order.
    private static string FormatUtc(DateTime utc) =>
        utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal together with AdjustToUniversal makes the result's Kind Utc, matching the Z
    /// suffix that FormatUtc writes.
    /// </summary>
    private static DateTime ParseUtc(string text) =>
        DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
}
