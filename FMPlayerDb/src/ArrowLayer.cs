/*
 * Converts a SQLite layer file to and from a zipped container of Arrow streams, one stream per
 * table. Writing lists the layer's tables from sqlite_master, then hands ArrowContainer.Write a
 * callback that reads the table at a given index through a raw read-only handle into a
 * CareerTable. Reading deletes any old layer, opens one Microsoft.Data.Sqlite connection, and for
 * each manifest entry runs its CREATE TABLE and inserts the Arrow rows. Both directions compare
 * the rows they move against a count and throw InvalidDataException on a mismatch.
 */
using System.IO.Compression;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using FMPlayerDb.Decode;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace FMPlayerDb;

/// <summary>
/// The .arrows container: one zip, one Arrow IPC stream per layer table, each table's DDL in the manifest.
///
/// Writing runs off a raw SQLite handle. Every cell is checked with sqlite3_column_type before it is read:
/// a NULL goes to the column as a null, and the column's declared type decides how any other value is read.
///
/// Reading applies the DDL and inserts the rows through Microsoft.Data.Sqlite.
/// </summary>
public static class ArrowLayer
{
    public const string Extension = ".arrows";
    public const int FormatVersion = 1;

    public static long Write(string layerPath, string outputPath, IProgress<string>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(layerPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (!File.Exists(layerPath))
            throw new FileNotFoundException("No layer to convert.", layerPath);

        // The list is read once up front, so the callback below looks up each table by its index
        // into this same list.
        var tables = ReadTableList(layerPath);
        return ArrowContainer.Write(outputPath, tables, index =>
        {
            var (name, createSql) = tables[index];
            progress?.Report($"Reading {name}");
            return LoadTable(layerPath, name, createSql);
        }, progress);
    }

    public static void Read(string containerPath, string layerPath, IProgress<string>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(containerPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(layerPath);

        // The old database and its journal and WAL files all go, so the rebuild starts on a new
        // empty file and no stale journal can be applied to it.
        foreach (var stale in new[] { layerPath, layerPath + "-journal", layerPath + "-wal" })
            if (File.Exists(stale))
                File.Delete(stale);
        // GetFullPath makes a bare file name resolve to the working directory, so GetDirectoryName
        // has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(layerPath))!);

        using var zipStream = File.OpenRead(containerPath);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
        var tables = ArrowContainer.ReadManifest(archive);

        // One connection, one transaction, foreign keys off for the load.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = layerPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }.ToString());
        connection.Open();
        BuildConnection.Configure(connection);
        Execute(connection, "PRAGMA foreign_keys = OFF;");

        using var transaction = connection.BeginTransaction();
        // Every table is created and filled inside the one transaction, so a throw from any table
        // leaves nothing committed.
        foreach (var (name, createSql, rows) in tables)
        {
            progress?.Report($"Rebuilding {name}");
            CreateTable(connection, name, createSql, transaction);

            using var arrow = ArrowContainer.OpenTable(archive, name);
            InsertTable(connection, name, arrow, rows);
        }
        transaction.Commit();
    }

    private static void InsertTable(SqliteConnection connection, string table, Stream arrow, long rows)
    {
        using var reader = new ArrowStreamReader(arrow);
        // The first batch carries the schema that names the insert's columns. A stream with no
        // batch at all is only accepted when the manifest expects zero rows.
        var batch = reader.ReadNextRecordBatch();
        if (batch == null)
        {
            if (rows != 0)
                throw new InvalidDataException($"{table} should hold {rows} rows and holds none.");
            return;
        }

        var fields = batch.Schema.FieldsList.Select(field => field.Name).ToArray();
        using var insert = PositionalRowWriter.Insert(connection, Quote(table), fields);

        // Each batch has its own column arrays, so these readers belong to this batch and are
        // rebuilt after each new batch is read.
        var readers = Enumerable.Range(0, fields.Length).Select(i => CellReader(batch.Column(i))).ToArray();
        long read = 0;
        while (true)
        {
            for (var row = 0; row < batch.Length; row++)
            {
                for (var i = 0; i < readers.Length; i++)
                    insert.Set(i, readers[i](row));
                insert.Execute();
                read++;
            }
            batch = reader.ReadNextRecordBatch();
            if (batch == null) break;
            readers = Enumerable.Range(0, fields.Length).Select(i => CellReader(batch.Column(i))).ToArray();
        }

        // The manifest count is checked against every batch together. For example, a manifest of 3
        // rows and two batches of 2 rows gives read = 4 and throws.
        if (read != rows)
            throw new InvalidDataException($"{table} should hold {rows} rows and the container held {read}.");
    }

    /// <summary>
    /// Any integer width widens to int64 — SQLite has one integer — so a narrow Arrow column still
    /// inserts into a column declared BIGINT.
    /// </summary>
    private static Func<int, object?> CellReader(IArrowArray array) => array switch
    {
        Int8Array a => row => a.IsNull(row) ? null : (long?)a.GetValue(row),
        Int16Array a => row => a.IsNull(row) ? null : (long?)a.GetValue(row),
        Int32Array a => row => a.IsNull(row) ? null : (long?)a.GetValue(row),
        Int64Array a => row => a.IsNull(row) ? null : a.GetValue(row),
        DoubleArray a => row => a.IsNull(row) ? null : a.GetValue(row),
        StringArray a => row => a.IsNull(row) ? null : a.GetString(row),
        DictionaryArray a => DictionaryReader(a),
        _ => throw new InvalidDataException(
            $"A layer column arrived as {array.Data.DataType.Name}, which this reader does not know."),
    };

    private static Func<int, object?> DictionaryReader(DictionaryArray array)
    {
        // Arrow writes a string column's repeated values once. Int32 indices and a utf8 dictionary are
        // all the writer emits.
        var indices = (Int32Array)array.Indices;
        // The casts throw InvalidCastException on any other index or dictionary type. For indices
        // [0, 1, 0] over terms ["a", "b"], rows read "a", "b", "a".
        var terms = (StringArray)array.Dictionary;
        return row => indices.IsNull(row) ? null : terms.GetString(indices.GetValue(row)!.Value);
    }

    private static List<(string Name, string CreateSql)> ReadTableList(string layerPath)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = layerPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // Names starting with sqlite_ are SQLite's internal tables, and an entry with no sql has
        // no DDL to replay, so both are left out. Rows come in sqlite_master rowid order.
        command.CommandText =
            "SELECT name, sql FROM sqlite_master WHERE type = 'table' " +
            "AND name NOT LIKE 'sqlite_%' AND sql IS NOT NULL ORDER BY rowid;";
        var tables = new List<(string, string)>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            tables.Add((reader.GetString(0), reader.GetString(1)));
        return tables;
    }

    /// <summary>
    /// One layer table, counted, then read row by row into a CareerTable. The container asks for the
    /// tables one at a time, so only one table is held at once.
    /// </summary>
    private static CareerTable LoadTable(string layerPath, string table, string createSql)
    {
        // The provider has to be set up before any raw.* call, because this path does not go
        // through Microsoft.Data.Sqlite.
        Batteries_V2.Init();
        // ReadOnly: this connection only reads.
        var opened = raw.sqlite3_open_v2(layerPath, out sqlite3 database, raw.SQLITE_OPEN_READONLY, null);
        if (opened != raw.SQLITE_OK)
            throw new InvalidDataException($"Could not open {layerPath}: {opened}.");

        try
        {
            // The count sizes the CareerTable before any row is read, and Fill holds the read to
            // that same count. A count above int.MaxValue throws OverflowException here.
            var rowCount = checked((int)ScalarLong(database, $"SELECT COUNT(*) FROM {Quote(table)}"));
            var layerTable = new CareerTable(table, createSql, ReadColumnHeadings(database, table), rowCount);
            // A table with no columns is returned with its count and no cells.
            if (layerTable.Columns.Count > 0)
                Fill(database, layerTable);
            return layerTable;
        }
        finally
        {
            raw.sqlite3_close(database);
        }
    }

    private static List<(string, CareerColumnKind)> ReadColumnHeadings(sqlite3 database, string table)
    {
        var columns = new List<(string, CareerColumnKind)>();
        var prepared = raw.sqlite3_prepare_v2(database, $"PRAGMA table_info({Quote(table)})", out sqlite3_stmt statement);
        if (prepared != raw.SQLITE_OK)
            throw new InvalidDataException($"Could not read {table}'s columns: {prepared}.");

        try
        {
            while (raw.sqlite3_step(statement) == raw.SQLITE_ROW)
            {
                var name = raw.sqlite3_column_text(statement, 1).utf8_to_string()!;
                // A column declared with no type gives a null type text, which is passed on as an
                // empty string.
                var declaredType = raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? "";
                columns.Add((name, CareerColumn.KindOfDeclaredType(declaredType)));
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
        return columns;
    }

    private static void Fill(sqlite3 database, CareerTable table)
    {
        var columns = table.Columns;
        // The select list follows table.Columns in order, so result column i is always columns[i].
        var selectList = string.Join(", ", columns.Select(column => Quote(column.Name)));
        var prepared = raw.sqlite3_prepare_v2(database, $"SELECT {selectList} FROM {Quote(table.Name)}", out sqlite3_stmt statement);
        if (prepared != raw.SQLITE_OK)
            throw new InvalidDataException($"Could not read {table.Name}: {prepared}.");

        try
        {
            var row = 0;
            while (raw.sqlite3_step(statement) == raw.SQLITE_ROW)
            {
                // This check runs before any cell is written, so an extra row never reaches past
                // the counted size.
                if (row >= table.Rows)
                    throw new InvalidDataException($"{table.Name} grew while it was being read.");

                for (var column = 0; column < columns.Count; column++)
                {
                    var layerColumn = columns[column];
                    var index = raw.sqlite3_column_type(statement, column);
                    // NULL is checked before the column kind, so a null of any kind is stored as
                    // null and never converted.
                    if (index == raw.SQLITE_NULL)
                    {
                        layerColumn.SetNull(row);
                        continue;
                    }

                    switch (layerColumn.Kind)
                    {
                        case CareerColumnKind.Real:
                            // SQLite converts any integer or text storage here, so a Real column
                            // holding the integer 3 is stored as 3.0.
                            layerColumn.SetReal(row, raw.sqlite3_column_double(statement, column));
                            break;

                        case CareerColumnKind.Text:
                            // Numeric storage comes back as its text form. A null pointer becomes
                            // an empty string.
                            layerColumn.SetText(row, raw.sqlite3_column_text(statement, column).utf8_to_string() ?? "");
                            break;

                        default:
                            // Integer-declared columns take integer or float storage, read as int64.
                            if (index is not (raw.SQLITE_INTEGER or raw.SQLITE_FLOAT))
                                throw new InvalidDataException(
                                    $"{table.Name}.{layerColumn.Name} is declared integer and row {row} holds " +
                                    $"storage class {index}; this layer cannot encode that.");
                            // A float stored in an integer column is truncated toward zero by
                            // SQLite, so 2.9 is stored as 2.
                            layerColumn.SetInt(row, raw.sqlite3_column_int64(statement, column));
                            break;
                    }
                }
                row++;
            }

            // This catches a table that shrank between the count and the read, the other way from
            // the check at the top of the loop.
            if (row != table.Rows)
                throw new InvalidDataException($"{table.Name} was counted at {table.Rows} rows and read {row}.");
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private static long ScalarLong(sqlite3 database, string sql)
    {
        var prepared = raw.sqlite3_prepare_v2(database, sql, out sqlite3_stmt statement);
        if (prepared != raw.SQLITE_OK)
            throw new InvalidDataException($"Could not run `{sql}`: {prepared}.");

        try
        {
            // A query that yields no row gives 0 instead of throwing.
            return raw.sqlite3_step(statement) == raw.SQLITE_ROW ? raw.sqlite3_column_int64(statement, 0) : 0;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// A table's DDL is the single CREATE TABLE statement SQLite keeps in sqlite_master; anything else in
    /// the manifest is not a table layout.
    /// </summary>
    private static void CreateTable(SqliteConnection connection, string name, string createSql, SqliteTransaction transaction)
    {
        if (!createSql.TrimStart().StartsWith("CREATE TABLE ", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{name}'s layout is not a CREATE TABLE statement.");

        // The statement is prepared only to get its tail, the text SQLite did not consume. For
        // "CREATE TABLE a(x); DROP TABLE b" the tail is " DROP TABLE b", and that throws.
        var prepared = raw.sqlite3_prepare_v2(connection.Handle, createSql, out sqlite3_stmt statement, out string tail);
        if (prepared == raw.SQLITE_OK)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(tail))
                    throw new InvalidDataException($"{name}'s layout holds more than one statement.");
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        }

        // The DDL runs on the load transaction, so a failed rebuild takes its created tables with
        // it.
        Execute(connection, createSql, transaction);
    }

    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Any double quote inside the name is doubled, so my"tab becomes "my""tab" and still reads as
    /// one identifier.
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
