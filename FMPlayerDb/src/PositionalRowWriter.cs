using Microsoft.Data.Sqlite;

using SQLitePCL;

namespace FMPlayerDb;

/// <summary>
/// Writes one row per call through a prepared statement, binding the values by position.
/// </summary>
/// <remarks>
/// <para>
/// The statement is built once at construction and steps for every row, so the cost of an import is
/// the SQLite engine's work rather than one parsed statement per row.
/// </para>
/// <para>
/// The i-th value binds to the i-th column named; the key, where there is one, rides after the
/// columns.
/// </para>
/// <para>Not thread-safe.</para>
/// </remarks>
public sealed class PositionalRowWriter : IDisposable
{
    private readonly sqlite3 database;
    private readonly sqlite3_stmt statement;
    private readonly string sql;
    /// <summary>
    /// Zero-based slot the key binds to, or -1 when the writer has none. With three columns the key
    /// sits at slot 3 and binds to ?4.
    /// </summary>
    private readonly int keySlot;

    private PositionalRowWriter(sqlite3 database, sqlite3_stmt statement, string sql, int keySlot)
    {
        this.database = database;
        this.statement = statement;
        this.sql = sql;
        this.keySlot = keySlot;
    }

    /// <summary>An <c>UPDATE</c> that writes every column named, in that order.</summary>
    public static PositionalRowWriter Update(
        SqliteConnection connection, string table, string keyColumn,
        IReadOnlyList<string> columns)
    {
        // An empty list would give an empty SET clause, so it is refused here rather than at
        // prepare time.
        if (columns.Count == 0)
            throw new ArgumentException("An UPDATE with no columns would write nothing.", nameof(columns));

        // Numbered parameters tie slot i to column i: columns [A, B] give "A = ?1, B = ?2", and
        // the key takes ?3.
        string setClause = string.Join(", ",
            columns.Select((column, i) => $"{column} = ?{i + 1}"));
        return Prepare(connection,
            $"UPDATE {table} SET {setClause} WHERE {keyColumn} = ?{columns.Count + 1};",
            keySlot: columns.Count);
    }

    /// <summary>
    /// An <c>UPDATE</c> that writes every column named under the same WHERE the plain one carries,
    /// extended with the guard that a row is written only when at least one of the columns differs
    /// from what is stored, inclusive of NULL -- <c>IS NOT</c> rather than <c>!=</c>.
    /// </summary>
    /// <remarks>
    /// The SET clause is not guarded per column: the row-level guard decides whether the row is
    /// written at all.
    /// </remarks>
    public static PositionalRowWriter UpdateChanged(
        SqliteConnection connection, string table, string keyColumn,
        IReadOnlyList<string> columns)
    {
        if (columns.Count == 0)
            throw new ArgumentException("An UPDATE with no columns would write nothing.", nameof(columns));

        string setClause = string.Join(", ",
            columns.Select((column, i) => $"{column} = ?{i + 1}"));
        // Each column's parameter number appears in both SET and the guard, so one bind serves
        // both. IS NOT counts stored NULL against bound NULL as equal, and NULL against a value as
        // a difference.
        string differs = string.Join(" OR ",
            columns.Select((column, i) => $"{column} IS NOT ?{i + 1}"));
        // The parentheses keep the OR chain under the key match; without them AND binds tighter,
        // and a differing column would match rows with any key.
        return Prepare(connection,
            $"UPDATE {table} SET {setClause} " +
            $"WHERE {keyColumn} = ?{columns.Count + 1} AND ({differs});",
            keySlot: columns.Count);
    }

    /// <summary>An <c>INSERT</c> of every column named, in that order.</summary>
    public static PositionalRowWriter Insert(
        SqliteConnection connection, string table, IReadOnlyList<string> columns,
        string? onConflict = null)
    {
        if (columns.Count == 0)
            throw new ArgumentException("An INSERT with no columns would write nothing.", nameof(columns));

        // Three columns give "?1, ?2, ?3".
        string values = string.Join(", ", Enumerable.Range(1, columns.Count).Select(i => $"?{i}"));
        // The conflict clause is appended verbatim after VALUES.
        string conflict = onConflict is null ? "" : " " + onConflict;
        return Prepare(connection,
            $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({values}){conflict};",
            keySlot: -1);
    }

    private static PositionalRowWriter Prepare(
        SqliteConnection connection, string sql, int keySlot)
    {
        // Handle is null until the connection is opened.
        sqlite3 database = connection.Handle
            ?? throw new InvalidOperationException(
                "The connection has no SQLite handle; open it before preparing a writer.");

        int rc = raw.sqlite3_prepare_v2(database, sql, out sqlite3_stmt statement);
        if (rc != raw.SQLITE_OK)
        {
            // The message is read straight after the failure, before another call on the
            // connection replaces it.
            throw new SqliteException("Preparing the row writer failed: "
                + raw.sqlite3_errmsg(database).utf8_to_string(), rc);
        }

        // The SQL text is kept only to name the statement in error messages.
        return new PositionalRowWriter(database, statement, sql, keySlot);
    }

    /// <summary>
    /// Binds <paramref name="value"/> to the parameter at <paramref name="slot"/>.
    /// </summary>
    /// <remarks>
    /// Integers, int64, doubles, floats, strings and bools bind directly; a bool binds as 1 or 0.
    /// Null and DBNull become <c>sqlite3_bind_null</c>. Any other type is refused.
    /// </remarks>
    public void Set(int slot, object? value)
    {
        int rc;
        // Slots are zero-based and SQLite parameter indexes one-based, hence slot + 1 throughout.
        switch (value)
        {
            case null or DBNull:
                rc = raw.sqlite3_bind_null(statement, slot + 1);
                break;
            case int i:
                rc = raw.sqlite3_bind_int(statement, slot + 1, i);
                break;
            case long l:
                rc = raw.sqlite3_bind_int64(statement, slot + 1, l);
                break;
            case double d:
                rc = raw.sqlite3_bind_double(statement, slot + 1, d);
                break;
            case float f:
                // A float is widened to double; SQLite stores no single-precision value.
                rc = raw.sqlite3_bind_double(statement, slot + 1, f);
                break;
            case string s:
                rc = raw.sqlite3_bind_text(statement, slot + 1, s);
                break;
            case bool b:
                // SQLite has no boolean type, so true and false are stored as the integers 1 and
                // 0.
                rc = raw.sqlite3_bind_int(statement, slot + 1, b ? 1 : 0);
                break;
            default:
                // value is non-null here, since null is taken by the first case.
                throw new ArgumentException(
                    $"{value.GetType().Name} is not a type the player database stores.", nameof(value));
        }

        // A slot past the statement's last parameter fails here with SQLITE_RANGE.
        if (rc != raw.SQLITE_OK)
        {
            throw new SqliteException(
                $"Binding slot {slot} failed: {raw.sqlite3_errmsg(database).utf8_to_string()}", rc);
        }
    }

    /// <summary>Binds the value to the key column, which rides after the columns updated.</summary>
    public void SetKey(long value)
    {
        // Only Insert writers have no key slot.
        if (keySlot < 0)
        {
            throw new InvalidOperationException(
                "This writer has no key slot; its key is one of its own columns. (" + sql + ")");
        }

        // The key binds as int64 through the same path as the columns.
        Set(keySlot, value);
    }

    public void Execute()
    {
        int rc = raw.sqlite3_step(statement);
        if (rc != raw.SQLITE_DONE)
        {
            // Read before the reset so the step's own error is the one reported.
            string message = raw.sqlite3_errmsg(database).utf8_to_string();
            // Reset on failure too, so the statement can step again for the next row.
            raw.sqlite3_reset(statement);
            throw new SqliteException($"Writing a row failed: {message} ({sql})", rc);
        }

        // sqlite3_reset keeps the bindings, so a slot not Set again carries the previous row's
        // value into the next one.
        raw.sqlite3_reset(statement);
    }

    /// <summary>Steps the statement and reports the rows the write changed -- zero when the guarded form left a row alone.</summary>
    public int ExecuteAndCount()
    {
        Execute();
        // sqlite3_changes counts the last INSERT, UPDATE or DELETE on the connection, so it is
        // read straight after the step. For UpdateChanged it is zero when the key matches nothing
        // or no column differs.
        return raw.sqlite3_changes(database);
    }

    /// <summary>
    /// Only the statement is finalised; the connection stays open and belongs to the caller.
    /// </summary>
    public void Dispose() => statement.Dispose();
}
