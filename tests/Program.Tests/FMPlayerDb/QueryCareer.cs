using System.Data.Common;
using System.Globalization;
using FMPlayerDb;
using Program.Tests.Contracts;

namespace FMPlayerDbTests;

/// <summary>A small career file for the query tests: the schema a build makes, with the rows a test adds.</summary>
internal static class QueryCareer
{
    /// <summary>A new career file with every table and computed column a build makes, filled by <paramref name="fill"/>.</summary>
    public static string Create(Action<DbConnection> fill)
    {
        var path = Path.Combine(TestFolders.Scratch(), "career.duckdb");
        using (var connection = DuckBuild.Open(path))
        {
            DuckSchema.Create(connection);
            DuckSchema.EnsureComputedColumns(connection);
            fill(connection);
        }
        // The writer's hold on the file is let go, so the query attaches it read-only.
        DuckCareer.Release(path);
        return path;
    }

    /// <summary>Inserts a row, every NOT NULL column the row does not name given 0 or ''.</summary>
    public static void Insert(DbConnection connection, string table, params (string Column, object? Value)[] values)
    {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT column_name, data_type FROM information_schema.columns " +
                $"WHERE table_name = '{table}' AND is_nullable = 'NO' AND column_default IS NULL;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                row[reader.GetString(0)] = reader.GetString(1) is "VARCHAR" ? "" : 0;
        }
        foreach (var (column, value) in values)
            row[column] = value;

        var names = row.Keys.ToList();
        DuckBuild.Execute(connection,
            $"INSERT INTO {table} ({string.Join(", ", names.Select(DuckSql.Ident))}) VALUES ({string.Join(", ", names.Select((_, i) => "$p" + i.ToString(CultureInfo.InvariantCulture)))});",
            [.. names.Select((name, i) => ("p" + i.ToString(CultureInfo.InvariantCulture), row[name]))]);
    }

    public static void Player(DbConnection connection, long uniqueId, string name, int age, int currentAbility,
        params (string Column, object? Value)[] more) =>
        Insert(connection, "players", [("UniqueId", uniqueId), ("Name", name), ("Age", age),
            ("CurrentAbility", currentAbility), ("PositionSummary", "ST"), .. more]);
}
