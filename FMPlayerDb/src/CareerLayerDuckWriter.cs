using FMPlayerDb.Decode;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>
/// Writes a decoded <see cref="CareerLayer"/> into an open DuckDB career file.
/// </summary>
/// <remarks>
/// <para>
/// The DuckDB twin of <see cref="CareerLayerSqliteWriter"/>. Each value is written as the storage
/// class the layer gives its column, and the rows go in through DuckDB's appender.
/// </para>
/// <para>
/// A table the file does not hold yet is created from the layer's own CREATE statement, through
/// <see cref="DuckDdl.CreateTable"/>. A table that exists but lacks a column the layer carries is
/// refused rather than altered.
/// </para>
/// </remarks>
public static class CareerLayerDuckWriter
{
    /// <summary>
    /// Writes every decoded row of <paramref name="layer"/> into <paramref name="connection"/>
    /// and returns the number written. Each table is written in its own transaction.
    /// </summary>
    /// <param name="upsertTables">
    /// Tables whose rows replace an existing row with the same key; every other table is
    /// inserted.
    /// </param>
    /// <param name="progress">Called with each table name as it is written.</param>
    public static long Write(
        DuckDBConnection connection,
        CareerLayer layer,
        IEnumerable<string>? upsertTables = null,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(layer);

        // Table names are matched case-insensitively, as DuckDB matches identifiers.
        var upserts = new HashSet<string>(upsertTables ?? [], StringComparer.OrdinalIgnoreCase);
        long written = 0;

        foreach (var table in layer.Tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Empty tables are skipped entirely: not created, not reported and not counted.
            if (table.Rows == 0)
            {
                continue;
            }

            progress?.Invoke(table.Name);

            // Only a table that does not exist at all is created, from the layer's own statement.
            var present = DuckBuild.Columns(connection, table.Name);
            if (present.Count == 0)
            {
                DuckBuild.Execute(connection, DuckDdl.CreateTable(table.CreateSql, null, indexes: false));
                present = DuckBuild.Columns(connection, table.Name);
            }

            var missing = table.Columns.Where(column => !present.Contains(column.Name)).Select(column => column.Name).ToList();
            if (missing.Count > 0)
            {
                throw new InvalidOperationException(
                    $"{table.Name} is missing {missing.Count} column(s) the layer carries, including " +
                    $"{string.Join(", ", missing.Take(5))}. The file was built by a different schema.");
            }

            var names = table.Columns.Select(column => column.Name).ToArray();
            string? staging = null;
            // A failure rolls the whole table back, the staging table with it.
            using (var transaction = connection.BeginTransaction())
            {
                // An upsert goes through a staging table of the same columns, then replaces the rows
                // that clash on the key in one statement. An insert appends to the table itself.
                var list = string.Join(", ", names.Select(DuckSql.Ident));
                if (upserts.Contains(table.Name))
                {
                    staging = "__layer_" + Guid.NewGuid().ToString("N");
                    DuckBuild.Execute(connection,
                        $"CREATE TEMP TABLE {DuckSql.Ident(staging)} AS SELECT {list} FROM {DuckSql.Ident(table.Name)} LIMIT 0;");
                }

                using (var writer = DuckRowWriter.Insert(connection, table.Name, names))
                {
                    if (staging is not null)
                    {
                        writer.AppendedTo("temp", staging);
                    }

                    for (var row = 0; row < table.Rows; row++)
                    {
                        if ((row & 0xFFFF) == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        for (var index = 0; index < table.Columns.Count; index++)
                        {
                            var column = table.Columns[index];
                            // The layer knows each value's storage class; it is carried through.
                            writer.Set(index, column.Kind switch
                            {
                                CareerColumnKind.Integer => column.GetInt(row),
                                CareerColumnKind.Real => column.GetReal(row),
                                // Any kind other than Integer or Real is written as text.
                                _ => column.GetText(row),
                            });
                        }

                        writer.Execute();
                    }

                    writer.Apply();
                }

                if (staging is not null)
                {
                    DuckBuild.Execute(connection,
                        $"INSERT OR REPLACE INTO {DuckSql.Ident(table.Name)} ({list}) SELECT {list} FROM temp.main.{DuckSql.Ident(staging)};");
                    DuckBuild.Execute(connection, $"DROP TABLE temp.main.{DuckSql.Ident(staging)};");
                }

                transaction.Commit();
            }

            written += table.Rows;
        }

        return written;
    }
}
