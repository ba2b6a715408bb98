using System.Globalization;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Compares two companion databases by content: the same tables, columns and rows. Not row order
/// or SQLite storage bytes.
/// </summary>
/// <remarks>
/// Three deliberate differences from a byte comparison:
///
/// 1. REAL values compare with a relative tolerance, because their decimal text does not
///    round-trip.
/// 2. A difference is attributed to a row - the table, a key, the column - so a mismatch is
///    findable, not just detectable.
/// 3. The comparison is two-directional: a row missing from either side is reported.
/// </remarks>
public static class DatabaseEquivalence
{
    /// <summary>
    /// The ASCII unit separator joins key parts, so ("a", "bc") and ("ab", "c") give different keys
    /// as long as no key value contains it.
    /// </summary>
    private static readonly string KeySeparator = "\x1F";

    // Key: the columns that identify a row. Excluded: columns left out of the comparison.
    private static readonly TableSpec[] Specs =
    [
        new("players",
            ["UniqueId"],
            ["StartingCurrentAbility", "GrowthLeft", "GrowthLeftPercentage"]),
        new("clubs", ["Id"], []),
        new("club_state", ["ClubId"], []),
        new("competitions", ["Id"], []),
        new("save_team_codes", ["TeamCode"], []),
        new("save_interest", ["TeamCode", "UniqueId"], []),

        // Id is the save's own row number, so it is excluded; rows are identified by the
        // (ManagedClubId, TeamCode) key.
        new("save_squads", ["ManagedClubId", "TeamCode"], ["Id"]),
        new("save_squad_players",
            ["ManagedClubId", "SquadTeamCode", "UniqueId"],
            [],
            Sql: """
                 SELECT s.ManagedClubId, s.TeamCode AS SquadTeamCode, p.UniqueId,
                        p.TeamCode, p.BucketKey
                   FROM save_squad_players p JOIN save_squads s ON s.Id = p.SquadId
                 """),

        // Id is a sequence number, so identity is the natural key.
        new("manager_trophies",
            ["CareerId", "ManagerName", "ClubId", "CompetitionId",
             "WonDate", "GroupIndex", "WinIndex"],
            ["Id"]),

        new("player_season_stats",
            ["PlayerUniqueId", "HolderId", "Season", "Stint", "ScopeKey"], []),
        new("player_season_attributes",
            ["PlayerUniqueId", "HolderId", "Season"], []),
        new("player_season_percentile",
            ["PlayerUniqueId", "HolderId", "Season"], []),
        new("player_projection", ["UniqueId"], []),
        new("nation_transfer_value_band", ["NationId", "BandIndex"], []),
        new("club_rivalry", ["ClubId", "RivalClubId"], []),
    ];

    /// <summary>Every difference found between the two databases, up to <paramref name="maxDifferences"/>.</summary>
    public static IReadOnlyList<DatabaseDifference> Compare(
        string leftPath, string rightPath, int maxDifferences = 100)
    {
        // Read-only and unpooled, so neither file can be written and each is released when its
        // connection is disposed.
        using var left = Open(leftPath);
        using var right = Open(rightPath);
        var found = new List<DatabaseDifference>();
        foreach (var spec in Specs)
        {
            CompareTable(left, right, spec, found, maxDifferences);
            // Each table starts below the limit, so for a positive limit the list never exceeds
            // it.
            if (found.Count >= maxDifferences) break;
        }
        return found;
    }

    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    private sealed record TableSpec(string Table, string[] Key, string[] Excluded,
        // A query for rows that reference another table by row number rather than carrying
        // its key: joined, both sides key on the referenced row's stable values.
        string? Sql = null);

    private static void CompareTable(
        SqliteConnection left, SqliteConnection right, TableSpec spec,
        List<DatabaseDifference> differences, int maxDifferences)
    {
        var leftColumns = Columns(left, spec);
        var rightColumns = Columns(right, spec);
        // A table absent from both sides is skipped; absent from one side, it shows as a column
        // difference.
        if (leftColumns.Length == 0 && rightColumns.Length == 0) return; // neither database has it
        // Column order counts too, and ordinal comparison makes case count. Both sides are then
        // read with the left column list, so the column at a given index is the same on both
        // sides.
        if (!leftColumns.SequenceEqual(rightColumns, StringComparer.Ordinal))
        {
            differences.Add(new DatabaseDifference(spec.Table, "", "(columns)",
                string.Join(",", leftColumns), string.Join(",", rightColumns)));
            return;
        }

        // An excluded or misspelled key column resolves to -1 here and is reported rather than
        // compared.
        var keyIndexes = spec.Key.Select(k => Array.IndexOf(leftColumns, k)).ToArray();
        if (keyIndexes.Any(i => i < 0))
        {
            differences.Add(new DatabaseDifference(spec.Table, "", "(columns)",
                "key columns missing", string.Join(",", spec.Key)));
            return;
        }

        // The right-hand side is read whole; the left streams, and the covered set tracks
        // only matched keys.
        var rightRows = ReadRows(right, spec, leftColumns, keyIndexes);
        var covered = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (key, rl) in ReadRowsStreaming(left, spec, leftColumns, keyIndexes))
        {
            if (differences.Count >= maxDifferences) return;
            if (!rightRows.TryGetValue(key, out var rr))
            {
                // The left value "present" with a null right value marks a row found only on the
                // left.
                differences.Add(new DatabaseDifference(spec.Table, key, "(row)", "present", null));
                continue;
            }
            covered.Add(key);
            for (var i = 0; i < leftColumns.Length; i++)
            {
                if (CellsAgree(rl[i], rr[i])) continue;
                differences.Add(new DatabaseDifference(spec.Table, key, leftColumns[i],
                    Render(rl[i]), Render(rr[i])));
                if (differences.Count >= maxDifferences) return;
            }
        }
        // Right rows whose key never matched a left row are found only on the right.
        foreach (var key in rightRows.Keys)
        {
            if (differences.Count >= maxDifferences) return;
            if (!covered.Contains(key))
                differences.Add(new DatabaseDifference(spec.Table, key, "(row)", null, "present"));
        }
    }

    /// <summary>The compared columns, in table order, with <see cref="TableSpec.Excluded"/> removed.</summary>
    private static string[] Columns(SqliteConnection connection, TableSpec spec)
    {
        // A join spec's columns are those its query returns, in its order.
        if (spec.Sql is not null)
        {
            using var joined = connection.CreateCommand();
            // LIMIT 0 yields the column names without reading rows. Excluded columns are not
            // removed for a query.
            joined.CommandText = "SELECT * FROM (" + spec.Sql + ") LIMIT 0;";
            try
            {
                using var joinedReader = joined.ExecuteReader();
                return Enumerable.Range(0, joinedReader.FieldCount).Select(joinedReader.GetName).ToArray();
            }
            // A query over a missing table yields no columns, as a missing table does below.
            catch (SqliteException e) when (e.Message.Contains("no such table", StringComparison.Ordinal))
            {
                return [];
            }
        }
        using var command = connection.CreateCommand();
        // A missing table yields no rows, hence the empty array tested by the caller; cid keeps
        // declaration order.
        command.CommandText = "SELECT name FROM pragma_table_info($table) ORDER BY cid;";
        command.Parameters.AddWithValue("$table", spec.Table);
        var columns = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) columns.Add(reader.GetString(0));
        return [.. columns.Where(c => !spec.Excluded.Contains(c, StringComparer.Ordinal))];
    }

    private static Dictionary<string, object?[]> ReadRows(
        SqliteConnection connection, TableSpec spec, string[] columns, int[] keyIndexes)
    {
        var map = new Dictionary<string, object?[]>(StringComparer.Ordinal);
        foreach (var (key, row) in ReadRowsStreaming(connection, spec, columns, keyIndexes))
            map[key] = row;
        return map;
    }

    private static IEnumerable<(string Key, object?[] Row)> ReadRowsStreaming(
        SqliteConnection connection, TableSpec spec, string[] columns, int[] keyIndexes)
    {
        using var command = connection.CreateCommand();
        // Quoting lets column names that are SQL keywords be selected.
        var list = string.Join(", ", columns.Select(c => "\"" + c + "\""));
        command.CommandText = spec.Sql is not null
            ? $"SELECT {list} FROM ({spec.Sql});"
            : $"SELECT {list} FROM \"{spec.Table}\";";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var row = new object?[columns.Length];
            for (var i = 0; i < columns.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            // Key parts use the same text as Render, so a null part becomes "<null>". For example,
            // ("T1", 42) gives "T1", the separator, then "42".
            var key = string.Join(KeySeparator, keyIndexes.Select(i => Render(row[i]) ?? "<null>"));
            yield return (key, row);
        }
    }

    private static bool CellsAgree(object? left, object? right)
    {
        if (left is null || right is null) return left is null && right is null;
        // One float side is enough; the other is converted too, and text that cannot be parsed as
        // a number makes Convert throw.
        if (left is double or float || right is double or float)
        {
            var a = Convert.ToDouble(left);
            var b = Convert.ToDouble(right);
            // The tolerance is relative, with a floor of 1.0: 1000.0 and 1000.0005 agree (limit
            // 0.001); near zero the limit is 1e-6.
            return Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
        // Other values compare by invariant text, so the integer 5 and the text "5" agree.
        return Equals(Render(left), Render(right));
    }

    /// <summary>
    /// "R" keeps every digit, and the invariant culture keeps '.' as the decimal point.
    /// </summary>
    private static string? Render(object? value) => value switch
    {
        null => null,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToHexString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}
