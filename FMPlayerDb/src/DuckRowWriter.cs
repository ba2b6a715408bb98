using System.Data.Common;
using System.Globalization;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>
/// Writes rows to a career table one at a time, binding the values by position, through DuckDB's
/// appender rather than one statement per row.
/// </summary>
/// <remarks>
/// <para>
/// The DuckDB twin of <see cref="PositionalRowWriter"/>: the i-th value binds to the i-th column
/// named, and the key of an update rides after the columns. A slot not Set for a row is written
/// as NULL.
/// </para>
/// <para>
/// An insert appends each row to the table itself, and the rows are there once the writer is
/// applied or disposed. An update stages its rows in a table of their own and writes them all in
/// one statement when <see cref="Apply"/> runs, since DuckDB changes a column far faster in bulk
/// than row by row. Staged in the file (<see cref="StagedInFile"/>), an update's rows outlive the
/// connection and can be handed to <see cref="DeferredWrites"/> instead.
/// </para>
/// <para>Not thread-safe.</para>
/// </remarks>
public sealed class DuckRowWriter : IDisposable
{
    private readonly DuckDBConnection connection;
    private readonly string table;
    private readonly string? keyColumn;
    private readonly string[] columns;
    /// <summary>The values of the row being built: the columns, then the key of an update.</summary>
    private readonly object?[] values;
    private readonly int keySlot;

    /// <summary>The catalog and table an insert appends to.</summary>
    private string? insertCatalog;
    private string insertTable;
    private bool inFile;
    private DuckDBAppender? appender;
    /// <summary>For an insert, the writer slot each table column takes (-1 for its default).</summary>
    private int[] positions = [];
    /// <summary>The kind of each value the appender takes, in appended order.</summary>
    private ValueKind[] kinds = [];
    /// <summary>An update's staging table, qualified, once its first row is staged.</summary>
    private string? staging;
    private long staged;

    private DuckRowWriter(DuckDBConnection connection, string table, string? keyColumn, IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentNullException.ThrowIfNull(columns);
        this.connection = connection;
        this.table = table;
        this.keyColumn = keyColumn;
        this.columns = [.. columns];
        keySlot = keyColumn is null ? -1 : this.columns.Length;
        values = new object?[this.columns.Length + (keyColumn is null ? 0 : 1)];
        insertTable = table;
    }

    /// <summary>An <c>UPDATE</c> that writes every column named, in that order, to the row with the key.</summary>
    public static DuckRowWriter Update(DuckDBConnection connection, string table, string keyColumn,
        IReadOnlyList<string> columns)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyColumn);
        if (columns.Count == 0)
            throw new ArgumentException("An UPDATE with no columns would write nothing.", nameof(columns));
        var writer = new DuckRowWriter(connection, table, keyColumn, columns);
        writer.RequireColumns(DuckBuild.ColumnTypes(connection, table), [keyColumn, .. columns]);
        return writer;
    }

    /// <summary>An <c>INSERT</c> of every column named, in that order; the table's other columns take their defaults.</summary>
    public static DuckRowWriter Insert(DuckDBConnection connection, string table, IReadOnlyList<string> columns)
    {
        if (columns.Count == 0)
            throw new ArgumentException("An INSERT with no columns would write nothing.", nameof(columns));
        var writer = new DuckRowWriter(connection, table, null, columns);
        writer.RequireColumns(DuckBuild.ColumnTypes(connection, table), columns);
        return writer;
    }

    /// <summary>
    /// Sends an insert's rows to <paramref name="targetTable"/> in <paramref name="catalog"/>
    /// instead, a table with the same columns; set before the first row.
    /// </summary>
    public void AppendedTo(string catalog, string targetTable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalog);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetTable);
        if (keyColumn is not null)
            throw new InvalidOperationException("Only an insert can be sent to another table.");
        if (appender is not null)
            throw new InvalidOperationException("The writer has already written rows to " + table + ".");
        insertCatalog = catalog;
        insertTable = targetTable;
    }

    /// <summary>
    /// Stages an update's rows in a table of the career file rather than of the connection, so
    /// they can be handed on with <see cref="PrepareDefer"/>; set before the first row.
    /// </summary>
    public DuckRowWriter StagedInFile()
    {
        if (keyColumn is null)
            throw new InvalidOperationException("Only an update's rows are staged.");
        if (staging is not null)
            throw new InvalidOperationException("The writer has already staged rows on its connection.");
        inFile = true;
        return this;
    }

    /// <summary>Binds <paramref name="value"/> to the column at <paramref name="slot"/>.</summary>
    /// <remarks>
    /// Whole numbers, doubles, floats, decimals, strings, bools and enums are taken; a bool is
    /// written as 1 or 0 to a number column. Null and DBNull write NULL. Any other type is refused.
    /// </remarks>
    public void Set(int slot, object? value)
    {
        if ((uint)slot >= (uint)values.Length)
            throw new ArgumentOutOfRangeException(nameof(slot), $"Slot {slot} is past the writer's {values.Length} values.");
        values[slot] = value switch
        {
            null or DBNull => null,
            string or bool or int or long or short or byte or sbyte or ushort or uint or ulong
                or double or float or decimal or Enum => value,
            _ => throw new ArgumentException(
                $"{value.GetType().Name} is not a type the player database stores.", nameof(value)),
        };
    }

    /// <summary>Binds the key of the row an update writes.</summary>
    public void SetKey(long value)
    {
        if (keySlot < 0)
            throw new InvalidOperationException("This writer has no key slot; its key is one of its own columns. (" + table + ")");
        values[keySlot] = value;
    }

    /// <summary>Writes the row bound so far, then clears the slots for the next.</summary>
    public void Execute()
    {
        if (keyColumn is not null && values[keySlot] is null)
            throw new InvalidOperationException("An update row needs its key before it is written. (" + table + ")");
        DuckDBAppender rows = appender ??= Open();
        IDuckDBAppenderRow row = rows.CreateRow();
        if (keyColumn is null)
        {
            for (int i = 0; i < positions.Length; i++)
            {
                row = positions[i] < 0 ? row.AppendDefault() : Append(row, kinds[i], values[positions[i]]);
            }
        }
        else
        {
            // Staged: the row's order, its key, then the columns.
            row = row.AppendValue(staged).AppendValue(DuckValues.Int64(values[keySlot]));
            for (int i = 0; i < columns.Length; i++)
            {
                row = Append(row, kinds[i], values[i]);
            }
        }

        row.EndRow();
        staged++;
        Array.Clear(values);
    }

    /// <summary>
    /// Finishes the writes: an insert's rows are flushed into the table, and an update's staged
    /// rows are written to the rows with their keys, the last row staged for a key winning.
    /// </summary>
    public void Apply()
    {
        CloseAppender();
        if (keyColumn is null || staging is null)
        {
            return;
        }

        string target = DuckSql.Ident(DuckBuild.CatalogOf(connection, table)) + ".main." + DuckSql.Ident(table);
        try
        {
            DuckBuild.Execute(connection, DeferredWrites.UpdateSql(target, staging, keyColumn, columns));
        }
        finally
        {
            DropStaging();
        }
    }

    /// <summary>
    /// Hands an update's staged rows on as a batch for <see cref="DeferredWrites.Register"/>,
    /// with the columns to clear on every row before they are written. The rows move into the
    /// career file when they were staged on the connection.
    /// </summary>
    public DeferredWrites.Batch PrepareDefer(IReadOnlyCollection<string>? cleared)
    {
        if (keyColumn is null)
            throw new InvalidOperationException("Only an update's rows can be deferred.");
        CloseAppender();
        string? rows = staging;
        if (rows is not null && !inFile)
        {
            var (catalog, name) = DeferredWrites.NewStagingTable(connection, table);
            string moved = Qualified(catalog, name);
            DuckBuild.Execute(connection, $"CREATE TABLE {moved} AS SELECT * FROM {rows};");
            DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS {rows};");
            rows = moved;
        }

        staging = null;
        staged = 0;
        return new DeferredWrites.Batch(rows, table, keyColumn, columns, cleared?.ToArray() ?? []);
    }

    /// <summary>
    /// Flushes an insert's rows; an update's rows that were neither applied nor handed on are
    /// dropped. The connection stays open and belongs to the caller.
    /// </summary>
    public void Dispose()
    {
        CloseAppender();
        if (keyColumn is not null && staging is not null)
        {
            try
            {
                DropStaging();
            }
            catch (DbException)
            {
                // The connection may already be failing; a temporary table goes with it, and the
                // career's stale staging is cleared by DeferredWrites.Discard.
            }
        }
    }

    /// <summary>The appender for the first row: the insert's table, or a new staging table.</summary>
    private DuckDBAppender Open()
    {
        if (keyColumn is null)
        {
            string catalog = insertCatalog ?? DuckBuild.CatalogOf(connection, insertTable);
            IReadOnlyDictionary<string, string> types = TableColumns(connection, catalog, insertTable);
            RequireColumns(types, columns);
            var slotOf = columns.Select((name, slot) => (name, slot))
                .ToDictionary(pair => pair.name, pair => pair.slot, StringComparer.OrdinalIgnoreCase);
            positions = types.Keys.Select(name => slotOf.GetValueOrDefault(name, -1)).ToArray();
            kinds = types.Values.Select(KindOf).ToArray();
            return connection.CreateAppender(catalog, "main", insertTable);
        }

        IReadOnlyDictionary<string, string> target = DuckBuild.ColumnTypes(connection, table);
        kinds = columns.Select(name => StagingKind(KindOf(target[name]))).ToArray();
        var (stagingCatalog, stagingName) = inFile
            ? DeferredWrites.NewStagingTable(connection, table)
            : ("temp", "__rows_" + Guid.NewGuid().ToString("N"));
        string definition = string.Join(", ", columns.Select((_, i) => $"c{i} {TypeName(kinds[i])}"));
        staging = Qualified(stagingCatalog, stagingName);
        // A temporary table is named bare when it is created; DuckDB puts it in the temp catalog.
        DuckBuild.Execute(connection, inFile
            ? $"CREATE TABLE {staging} (n BIGINT, k BIGINT, {definition});"
            : $"CREATE TEMP TABLE {DuckSql.Ident(stagingName)} (n BIGINT, k BIGINT, {definition});");
        return connection.CreateAppender(stagingCatalog, "main", stagingName);
    }

    private static string Qualified(string catalog, string name)
        => DuckSql.Ident(catalog) + ".main." + DuckSql.Ident(name);

    private void CloseAppender()
    {
        if (appender is null)
        {
            return;
        }

        try
        {
            appender.Close();
        }
        finally
        {
            appender.Dispose();
            appender = null;
        }
    }

    private void DropStaging()
    {
        string? rows = staging;
        staging = null;
        staged = 0;
        if (rows is not null)
        {
            DuckBuild.Execute(connection, $"DROP TABLE IF EXISTS {rows};");
        }
    }

    private void RequireColumns(IReadOnlyDictionary<string, string> present, IEnumerable<string> wanted)
    {
        string[] missing = wanted.Where(name => !present.ContainsKey(name)).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException(
                $"{table} has no column {string.Join(", ", missing.Take(5))}; the file was built by a different schema.");
        }
    }

    /// <summary>A table's columns and types in one catalog's main schema, in column order.</summary>
    private static IReadOnlyDictionary<string, string> TableColumns(DbConnection connection, string catalog, string table)
    {
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using DbCommand command = connection.CreateCommand();
        command.CommandText = "SELECT column_name, data_type FROM information_schema.columns " +
            "WHERE table_catalog = $catalog AND table_schema = 'main' AND table_name = $table ORDER BY ordinal_position;";
        command.Parameters.AddNamed("catalog", catalog);
        command.Parameters.AddNamed("table", table);
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            types[reader.GetString(0)] = reader.GetString(1).ToUpperInvariant();
        }

        return types;
    }

    private enum ValueKind
    {
        Integer,
        Double,
        Float,
        Decimal,
        Boolean,
        Text,
    }

    private static ValueKind KindOf(string type) => type switch
    {
        "TINYINT" or "SMALLINT" or "INTEGER" or "BIGINT" or "HUGEINT"
            or "UTINYINT" or "USMALLINT" or "UINTEGER" or "UBIGINT" => ValueKind.Integer,
        "DOUBLE" => ValueKind.Double,
        "FLOAT" or "REAL" => ValueKind.Float,
        "BOOLEAN" => ValueKind.Boolean,
        _ when type.StartsWith("DECIMAL", StringComparison.Ordinal) => ValueKind.Decimal,
        _ => ValueKind.Text,
    };

    /// <summary>Staged values keep to four kinds; the update casts them into the table's own types.</summary>
    private static ValueKind StagingKind(ValueKind kind) => kind switch
    {
        ValueKind.Float or ValueKind.Decimal => ValueKind.Double,
        _ => kind,
    };

    private static string TypeName(ValueKind kind) => kind switch
    {
        ValueKind.Integer => "BIGINT",
        ValueKind.Double => "DOUBLE",
        ValueKind.Boolean => "BOOLEAN",
        _ => "VARCHAR",
    };

    private static IDuckDBAppenderRow Append(IDuckDBAppenderRow row, ValueKind kind, object? value)
    {
        if (value is null)
        {
            return row.AppendNullValue();
        }

        CultureInfo invariant = CultureInfo.InvariantCulture;
        return kind switch
        {
            ValueKind.Integer => row.AppendValue(value switch
            {
                bool b => b ? 1L : 0L,
                string s => long.Parse(s, invariant),
                _ => Convert.ToInt64(value, invariant),
            }),
            ValueKind.Double => row.AppendValue(value is bool d ? (d ? 1d : 0d) : Convert.ToDouble(value, invariant)),
            ValueKind.Float => row.AppendValue(value is bool f ? (f ? 1f : 0f) : Convert.ToSingle(value, invariant)),
            ValueKind.Decimal => row.AppendValue(value is bool m ? (m ? 1m : 0m) : Convert.ToDecimal(value, invariant)),
            ValueKind.Boolean => row.AppendValue(value switch
            {
                bool b => b,
                string s => s == "1" || bool.Parse(s),
                _ => Convert.ToInt64(value, invariant) != 0,
            }),
            _ => row.AppendValue(value switch
            {
                string s => s,
                bool b => b ? "1" : "0",
                Enum e => e.ToString(),
                IFormattable formattable => formattable.ToString(null, invariant),
                _ => value.ToString(),
            }),
        };
    }
}
