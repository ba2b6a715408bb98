using FMPlayerDb.Decode;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace FMPlayerDb;

/// <summary>
/// Writes a decoded <see cref="CareerLayer"/> into an open save database.
/// </summary>
/// <remarks>
/// <para>
/// Each value is bound with the storage class the layer gives its column, so the value
/// written is the value decoded.
/// </para>
/// <para>
/// A table the database does not hold yet is created from the layer's own CREATE statement.
/// A table that exists but lacks a column the layer carries is refused rather than altered.
/// </para>
/// </remarks>
public static class CareerLayerSqliteWriter
{
    /// <summary>
    /// Writes every decoded row of <paramref name="layer"/> into <paramref name="connection"/>
    /// and returns the number written.
    /// </summary>
    /// <param name="upsertTables">
    /// Tables whose rows replace an existing row with the same key; every other table is
    /// inserted.
    /// </param>
    /// <param name="progress">Called with each table name as it is written.</param>
    public static long Write(
        SqliteConnection connection,
        CareerLayer layer,
        IEnumerable<string>? upsertTables = null,
        Action<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(layer);

        // Table names are matched case-insensitively, as SQLite matches identifiers.
        var upserts = new HashSet<string>(upsertTables ?? [], StringComparer.OrdinalIgnoreCase);
        var handle = connection.Handle
            ?? throw new InvalidOperationException("The connection is not open.");
        long written = 0;

        foreach (var table in layer.Tables)
        {
            // Empty tables are skipped entirely: they are not created, not reported to progress
            // and not counted.
            if (table.Rows == 0)
            {
                continue;
            }

            progress?.Invoke(table.Name);

            // The columns the table already has are the schema. Only a table that does not
            // exist at all is created, from the layer's own CREATE statement.
            var present = ReadColumns(connection, table.Name);
            if (present.Count == 0)
            {
                using var create = connection.CreateCommand();
                create.CommandText = table.CreateSql;
                create.ExecuteNonQuery();
                // Re-read the columns so the check below tests the schema just created. A CREATE
                // statement lacking a layer column still fails there.
                present = ReadColumns(connection, table.Name);
            }

            var missing = table.Columns.Where(column => !present.Contains(column.Name)).Select(column => column.Name).ToList();

            if (missing.Count > 0)
            {
                throw new InvalidOperationException(
                    $"{table.Name} is missing {missing.Count} column(s) the layer carries, including " +
                    $"{string.Join(", ", missing.Take(5))}. The file was built by a different schema.");
            }

            var columns = string.Join(", ",
                table.Columns.Select(column => Quote(column.Name)));
            var placeholders = string.Join(", ", table.Columns.Select(_ => "?"));
            // INSERT OR REPLACE deletes the row that clashes on a key before inserting. A plain
            // INSERT that clashes fails the step and throws below.
            var insertMode = upserts.Contains(table.Name) ? "INSERT OR REPLACE" : "INSERT";

            var sql = $"{insertMode} INTO {Quote(table.Name)} ({columns}) VALUES ({placeholders});";

            using var transaction = connection.BeginTransaction();

            // The statement is prepared once per table inside the open transaction. If any row
            // throws, the transaction is disposed without Commit and the whole table rolls back.
            // Tables already committed earlier stay written.
            if (raw.sqlite3_prepare_v2(handle, sql, out var stmt) != raw.SQLITE_OK)
            {
                throw new InvalidOperationException("Could not prepare the " + table.Name + " insert: " + Error(handle));
            }

            try
            {
                var columnList = table.Columns;

                for (var row = 0; row < table.Rows; row++)
                {
                    for (var index = 0; index < columnList.Count; index++)
                    {
                        var column = columnList[index];
                        // SQLite bind positions are 1-based, so column 0 binds at position 1.
                        var position = index + 1;

                        // The layer knows each value's storage class; it is carried through.
                        switch (column.Kind)
                        {
                            case CareerColumnKind.Integer:
                                if (column.GetInt(row) is { } integer) raw.sqlite3_bind_int64(stmt, position, integer);
                                else raw.sqlite3_bind_null(stmt, position);
                                break;

                            case CareerColumnKind.Real:
                                if (column.GetReal(row) is { } real) raw.sqlite3_bind_double(stmt, position, real);
                                else raw.sqlite3_bind_null(stmt, position);
                                break;

                            // Any kind other than Integer or Real is bound as text.
                            default:
                                if (column.GetText(row) is { } text) raw.sqlite3_bind_text(stmt, position, text);
                                else raw.sqlite3_bind_null(stmt, position);
                                break;
                        }
                    }

                    if (raw.sqlite3_step(stmt) != raw.SQLITE_DONE)
                    {
                        throw new InvalidOperationException($"Could not write {table.Name} row {row}: {Error(handle)}");
                    }

                    // Resetting lets the one prepared statement run again for the next row. Every
                    // column is rebound on each row, so no value from the previous row carries
                    // over.
                    raw.sqlite3_reset(stmt);
                }
            }
            finally
            {
                raw.sqlite3_finalize(stmt);
            }

            transaction.Commit();
            written += table.Rows;
        }

        return written;
    }

    /// <summary>
    /// The table's columns, by name. Empty when the table does not exist.
    /// </summary>
    private static HashSet<string> ReadColumns(SqliteConnection connection, string table)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table);";
        command.Parameters.AddWithValue("$table", table);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    private static string Error(sqlite3 handle) => raw.sqlite3_errmsg(handle).utf8_to_string();

    /// <summary>
    /// Embedded quotes are doubled, e.g. a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
