/*
 * Stores one JSON document per kind in a DuckDB table inside the career database, tagged with the
 * full save path and a stamp of that save's write time and size. Writers call SaveStamp, then
 * Write or WriteSerialized, which create the table on demand and swap the kind's row inside a
 * transaction. Read returns the document only when both the stored path and the stored stamp match
 * the caller's, so a changed save reads as a miss. ReadFiled, FiledJson and FiledStamp return
 * whatever is stored, whichever save it came from. Readers open nothing unless the file exists and
 * ends in .duckdb, and they turn the listed database, IO and serializer exceptions into null.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>
/// Durable, save-stamped page documents stored inside the selected .duckdb career. Reading checks the save
/// path and stamp before a cached document is returned.
/// </summary>
public static class SavePageDocuments
{
    /// <summary>
    /// Kind is the primary key and every write deletes before inserting, so each kind holds at most
    /// one row.
    /// </summary>
    public const string TableName = "save_page_documents";
    private const string AotNote = "Page documents are reflection-serialized; the AOT importer does not use them.";

    /// <summary>Identifies this save without reading the full .fmsave: file time and byte length.</summary>
    public static string SaveStamp(string savePath)
    {
        // A missing save yields an empty stamp, which WriteSerialized rejects and Read treats as
        // no match.
        var info = new FileInfo(savePath);
        // The stamp is the round-trip UTC write time, a bar, then the byte length. Invariant
        // culture keeps it identical across locales, so stored and fresh stamps can be compared
        // ordinally. A save rewritten at the same length still gets a new stamp when its write
        // time changes.
        return info.Exists
            ? string.Create(CultureInfo.InvariantCulture, $"{info.LastWriteTimeUtc:O}|{info.Length}")
            : "";
    }

    /// <summary>Serializes a page document with the shared serializer options.</summary>
    [RequiresUnreferencedCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    [RequiresDynamicCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    public static string Serialize<T>(T document) =>
        JsonSerializer.Serialize(document, Json);

    /// <summary>Replaces the prior fingerprint and document in one transaction. Other kinds are untouched,
    /// and a failed write leaves the previous complete document in place.</summary>
    [RequiresUnreferencedCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    [RequiresDynamicCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    public static void Write<T>(string databasePath, string kind, string savePath, string stamp, T document) =>
        WriteSerialized(databasePath, kind, savePath, stamp, Serialize(document));

    /// <summary>Writes an already serialized document.</summary>
    public static void WriteSerialized(string databasePath, string kind, string savePath, string stamp, string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(savePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stamp);
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        var written = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        using var connection = DuckCareer.OpenForWrite(databasePath);
        // The table is created outside the transaction, so the first write into a fresh career has
        // a table to delete from.
        Execute(connection, $"""
            CREATE TABLE IF NOT EXISTS {TableName} (
                Kind TEXT PRIMARY KEY,
                SavePath TEXT NOT NULL,
                Stamp TEXT NOT NULL,
                Json TEXT NOT NULL,
                WrittenUtc TEXT NOT NULL
            );
            """);
        using var transaction = connection.BeginTransaction();
        // The delete and the insert share the transaction. If the insert throws, the uncommitted
        // transaction is disposed and the kind's previous row remains.
        Execute(connection, $"DELETE FROM {TableName} WHERE Kind = $kind;",
            ("kind", kind));
        // The save path is stored fully qualified, and Read qualifies its argument the same way,
        // so relative and absolute forms of one file match.
        Execute(connection, $"""
            INSERT INTO {TableName} (Kind, SavePath, Stamp, Json, WrittenUtc) VALUES ($kind, $save, $stamp, $json, $written);
            """,
            ("kind", kind), ("save", Path.GetFullPath(savePath)), ("stamp", stamp), ("json", json), ("written", written));
        transaction.Commit();
    }

    /// <summary>Returns null for every non-matching database or save. A missing or corrupt cache also
    /// reads as null.</summary>
    [RequiresUnreferencedCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    [RequiresDynamicCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    public static T? Read<T>(string databasePath, string kind, string savePath, string stamp) where T : class
    {
        // These guards return before any connection opens, so a non-.duckdb file or a blank save
        // path or stamp never reaches DuckDB.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath) || !IsDuck(databasePath)
            || string.IsNullOrWhiteSpace(savePath) || string.IsNullOrWhiteSpace(stamp))
            return null;
        try
        {
            using var connection = DuckCareer.Open(databasePath);
            // A career that has never had a document written has no table, and this reads as a
            // miss rather than a SQL error.
            if (!DuckCareer.TableExists(connection, TableName))
                return null;
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT SavePath, Stamp, Json FROM {TableName} WHERE Kind = $kind;";
            AddParameter(command, "kind", kind);
            using var reader = command.ExecuteReader();
            // The path is compared case-insensitively and the stamp ordinally. A stored path that
            // differs only in letter case still matches, but a stamp whose length part went from
            // 1000 to 1001 does not.
            if (!reader.Read()
                || !string.Equals(reader.GetString(0), Path.GetFullPath(savePath), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(reader.GetString(1), stamp, StringComparison.Ordinal))
                return null;
            // A stored JSON literal null deserializes to null and is returned as a miss.
            return JsonSerializer.Deserialize<T>(reader.GetString(2), Json);
        }
        catch (Exception exception) when (exception is DuckDBException or JsonException or NotSupportedException or IOException)
        {
            // Only the filtered exception types become a miss; any other exception propagates.
            // NotSupportedException covers a document type the serializer cannot handle.
            return null;
        }
    }

    /// <summary>Reads the stored document of a kind whichever save is open, together with the save path and
    /// stamp it was built from.</summary>
    [RequiresUnreferencedCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    [RequiresDynamicCode("Page documents are reflection-serialized; the AOT importer does not use them.")]
    public static FiledPageDocument<T>? ReadFiled<T>(string databasePath, string kind) where T : class
    {
        // Unlike Read, no path or stamp is checked here, so the result may come from another save
        // or from a since-modified one. Callers compare SavePath and Stamp on the returned record
        // themselves.
        if (!CanRead(databasePath)) return null;
        try
        {
            using var connection = DuckCareer.Open(databasePath);
            if (!DuckCareer.TableExists(connection, TableName)) return null;
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT SavePath, Stamp, Json FROM {TableName} WHERE Kind = $kind;";
            AddParameter(command, "kind", kind);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            var document = JsonSerializer.Deserialize<T>(reader.GetString(2), Json);
            // A stored null document is treated as absent rather than wrapped.
            return document == null ? null : new FiledPageDocument<T>(document, reader.GetString(0), reader.GetString(1));
        }
        catch (Exception exception) when (exception is DuckDBException or JsonException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>The stored document as raw JSON, read without the reflection serializer.</summary>
    public static string? FiledJson(string databasePath, string kind)
    {
        if (!CanRead(databasePath)) return null;
        try
        {
            using var connection = DuckCareer.Open(databasePath);
            if (!DuckCareer.TableExists(connection, TableName)) return null;
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT Json FROM {TableName} WHERE Kind = $kind;";
            AddParameter(command, "kind", kind);
            // ExecuteScalar gives null when no row exists for the kind, and the as-cast passes
            // that through. Nothing is deserialized, so no JSON exception is caught.
            return command.ExecuteScalar() as string;
        }
        catch (Exception exception) when (exception is DuckDBException or IOException)
        {
            return null;
        }
    }

    /// <summary>The stamp a stored document was built from.</summary>
    public static string? FiledStamp(string databasePath, string kind)
    {
        if (!CanRead(databasePath)) return null;
        try
        {
            using var connection = DuckCareer.Open(databasePath);
            if (!DuckCareer.TableExists(connection, TableName)) return null;
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT Stamp FROM {TableName} WHERE Kind = $kind;";
            AddParameter(command, "kind", kind);
            // This lets a caller compare against a fresh SaveStamp without loading the JSON.
            return command.ExecuteScalar() as string;
        }
        catch (Exception exception) when (exception is DuckDBException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// This is the shared precondition of the Filed readers and matches the first half of Read's
    /// guard.
    /// </summary>
    private static bool CanRead(string databasePath) =>
        !string.IsNullOrWhiteSpace(databasePath) && File.Exists(databasePath) && IsDuck(databasePath);

    /// <summary>
    /// Only the extension is checked; the file's contents are not inspected.
    /// </summary>
    private static bool IsDuck(string path) =>
        string.Equals(Path.GetExtension(path), ".duckdb", StringComparison.OrdinalIgnoreCase);

    private static void AddParameter(DbCommand command, string name, object value)
    {
        // Names are given without the $ that the SQL placeholders use.
        command.Parameters.Add(new DuckDBParameter(name, value));
    }

    /// <summary>
    /// Each call runs one statement on its own command, with parameters bound by name.
    /// </summary>
    private static void Execute(DbConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters)
            AddParameter(command, parameter.Name, parameter.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// IncludeFields lets public fields round-trip alongside properties. The General defaults apply
    /// no naming policy, so the stored JSON keeps member names as declared.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General) { IncludeFields = true };
}

/// <summary>A page document together with the save path and stamp it was built from.</summary>
public sealed record FiledPageDocument<T>(T Document, string SavePath, string Stamp);
