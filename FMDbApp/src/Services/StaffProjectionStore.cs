using System.Data.Common;
using System.Globalization;
using System.Reflection;
using DuckDB.NET.Data;
using FMPlayerDb;
using IxreVia.Contracts.Staff;

namespace FMDbApp.Services;

/// <summary>
/// The <c>staff_projection</c> table of a career file: one row per staff member and horizon (<c>Seasons</c>), with
/// the projected current ability, the <see cref="StaffProjectionModel.Attributes"/>, the date of birth (a reused
/// StaffId is someone else) and the inputs the row was projected from, so a later career can tell who is unchanged.
/// The meta records the game date and the model that charted it.
/// </summary>
public static class StaffProjectionStore
{
    private const string Table = "staff_projection";
    private const string ModelKey = "StaffProjectionModel";
    private const string AsOfKey = "StaffProjectionAsOfGameDate";
    private const string CarriedKey = "StaffProjectionCarriedForward";

    /// <summary>One projected season of one staff member, attributes in model order (null where he has none).</summary>
    public sealed record Point(long StaffId, string? DateOfBirth, int Seasons, double CurrentAbility, double?[] Attributes);

    /// <summary>The career a build replaces: the model its rows came from, its game data, and each projected staff
    /// member's inputs.</summary>
    public sealed record Prior(string? Model, string? GameDatabaseVersion, IReadOnlyDictionary<long, string> Inputs);

    private static readonly PropertyInfo[] RowProperties = typeof(StaffRow)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToArray();

    /// <summary>Every staff member that can be projected: the ones with an age and a current ability.</summary>
    public static List<StaffRow> ReadInputs(DuckDBConnection connection)
    {
        var present = DuckBuild.Columns(connection, "staff");
        var columns = RowProperties.Where(p => present.Contains(p.Name)).ToArray();
        var rows = new List<StaffRow>();
        if (columns.Length == 0 || !present.Contains("Age") || !present.Contains("CurrentAbility"))
            return rows;

        using DbCommand select = connection.CreateCommand();
        select.CommandText = $"SELECT {string.Join(", ", columns.Select(p => $"\"{p.Name}\""))} FROM staff " +
                             "WHERE \"Age\" IS NOT NULL AND \"CurrentAbility\" IS NOT NULL ORDER BY \"StaffId\";";
        using DbDataReader reader = select.ExecuteReader();
        while (reader.Read())
        {
            var row = new StaffRow();
            for (int i = 0; i < columns.Length; i++)
            {
                if (reader.IsDBNull(i)) continue;
                var type = Nullable.GetUnderlyingType(columns[i].PropertyType) ?? columns[i].PropertyType;
                columns[i].SetValue(row, Convert.ChangeType(reader.GetValue(i), type, CultureInfo.InvariantCulture));
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The prior career's projection, or null when there is none to compare with.</summary>
    public static Prior? ReadPrior(DuckDBConnection connection, string? priorPath)
    {
        if (priorPath is null || !File.Exists(priorPath))
            return null;
        return WithPrior(connection, priorPath, alias =>
        {
            if (!HasTable(connection, alias, Table))
                return null;
            var meta = new Dictionary<string, string>(StringComparer.Ordinal);
            if (HasTable(connection, alias, "meta"))
            {
                using DbCommand read = connection.CreateCommand();
                read.CommandText = $"SELECT Key, Value FROM {alias}.main.meta;";
                using DbDataReader reader = read.ExecuteReader();
                while (reader.Read())
                    if (!reader.IsDBNull(0))
                        meta[reader.GetString(0)] = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "";
            }

            var inputs = new Dictionary<long, string>();
            if (HasColumn(connection, alias, Table, "Inputs"))
            {
                using DbCommand read = connection.CreateCommand();
                read.CommandText = $"SELECT StaffId, max(Inputs) FROM {alias}.main.{Table} WHERE Inputs IS NOT NULL GROUP BY StaffId;";
                using DbDataReader reader = read.ExecuteReader();
                while (reader.Read())
                    inputs[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)] = reader.GetString(1);
            }

            return new Prior(
                meta.GetValueOrDefault(ModelKey) is { Length: > 0 } model ? model : null,
                meta.GetValueOrDefault("GameDatabaseVersion"),
                inputs);
        });
    }

    /// <summary>
    /// The staff whose inputs are exactly those the prior career projected them from, under the same game data. A
    /// different game database version makes everyone changed.
    /// </summary>
    public static HashSet<long> Unchanged(IReadOnlyList<StaffRow> people, Prior? prior, string? gameDatabaseVersion)
    {
        if (prior is null || !string.Equals(prior.GameDatabaseVersion ?? "", gameDatabaseVersion ?? "", StringComparison.Ordinal))
            return [];
        return people
            .Where(p => prior.Inputs.TryGetValue(p.StaffId, out var before) && before == Inputs(p))
            .Select(p => p.StaffId)
            .ToHashSet();
    }

    /// <summary>
    /// Writes the projected points, replacing any rows the same staff had, and records the game date and model. Each
    /// row carries the inputs it was projected from.
    /// </summary>
    public static void Write(DuckDBConnection connection, IEnumerable<Point> points, string? gameDate, string? model)
    {
        EnsureTable(connection);
        var inputs = ReadInputs(connection).ToDictionary(p => p.StaffId, Inputs);
        var list = points.ToList();
        var ids = list.Select(p => p.StaffId).ToHashSet();
        Delete(connection, ids);

        using (var appender = connection.CreateAppender(Table))
        {
            foreach (var point in list)
            {
                var row = appender.CreateRow();
                row.AppendValue(point.StaffId);
                row.AppendValue(point.DateOfBirth);
                row.AppendValue(point.Seasons);
                row.AppendValue((int)Math.Round(point.CurrentAbility, MidpointRounding.AwayFromZero));
                for (int i = 0; i < StaffProjectionModel.Attributes.Count; i++)
                    row.AppendValue(i < point.Attributes.Length ? point.Attributes[i] : null);
                row.AppendValue(inputs.GetValueOrDefault(point.StaffId));
                row.EndRow();
            }
        }

        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            [AsOfKey] = gameDate ?? "",
            [ModelKey] = model ?? "",
            [CarriedKey] = "false",
        });
    }

    /// <summary>Copies the prior rows of the unchanged staff across, as they were projected.</summary>
    public static void KeepUnchanged(DuckDBConnection connection, string? priorPath, IReadOnlySet<long> unchanged)
    {
        if (priorPath is null || !File.Exists(priorPath) || unchanged.Count == 0)
            return;
        EnsureTable(connection);
        Delete(connection, unchanged);
        WithPrior<object?>(connection, priorPath, alias =>
        {
            if (!HasTable(connection, alias, Table))
                return null;
            Ids(connection, unchanged);
            DuckBuild.Execute(connection,
                $"INSERT INTO {Table} ({CommonColumns(connection, alias)}) SELECT {CommonColumns(connection, alias)} " +
                $"FROM {alias}.main.{Table} WHERE StaffId IN (SELECT Id FROM temp.main.staff_projection_ids);");
            DuckBuild.Execute(connection, "DROP TABLE IF EXISTS temp.main.staff_projection_ids;");
            return null;
        });
    }

    /// <summary>
    /// Carries the prior career's whole projection into this one for every staff member still present with the same
    /// date of birth, marked as carried forward. The number of rows carried; 0 when the prior has none.
    /// </summary>
    public static long CarryForward(DuckDBConnection connection, string priorPath)
    {
        if (!File.Exists(priorPath))
            return 0;
        return WithPrior(connection, priorPath, alias =>
        {
            if (!HasTable(connection, alias, Table))
                return 0L;
            EnsureTable(connection);
            DuckBuild.Execute(connection, $"DELETE FROM {Table};");
            var columns = CommonColumns(connection, alias, "sp.");
            long carried = DuckBuild.Execute(connection,
                $"INSERT INTO {Table} ({CommonColumns(connection, alias)}) SELECT {columns} FROM {alias}.main.{Table} sp " +
                "JOIN staff now ON now.StaffId = sp.StaffId " +
                "WHERE now.DateOfBirth IS NOT DISTINCT FROM sp.DateOfBirth;");
            if (carried > 0)
            {
                var meta = new Dictionary<string, string> { [CarriedKey] = "true" };
                foreach (var key in new[] { AsOfKey, ModelKey })
                    if (DuckBuild.Scalar(connection, $"SELECT Value FROM {alias}.main.meta WHERE Key = $key;", ("key", key)) is { } value)
                        meta[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                DuckBuild.WriteMeta(connection, meta);
            }
            return carried;
        });
    }

    /// <summary>The inputs a projection is made from, as one comparable text.</summary>
    private static string Inputs(StaffRow row)
    {
        object?[] values =
        [
            row.DateOfBirth, row.Age, row.JobCode, row.PreferredJob, row.CurrentAbility, row.PotentialAbility,
            row.PotentialAbilityIsRange, row.PotentialAbilityMax, row.HomeReputation, row.CurrentReputation,
            row.WorldReputation, row.WageGbpPerWeek, row.Adaptability, row.Ambition, row.Loyalty, row.Pressure,
            row.Professionalism, row.Sportsmanship, row.Temperament, row.Controversy,
            .. StaffProjectionModel.Attributes.Select(a => StaffColumns.Value(row, a)),
        ];
        return string.Join("|", values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
    }

    private static void EnsureTable(DuckDBConnection connection)
        => DuckBuild.Execute(connection,
            $"CREATE TABLE IF NOT EXISTS {Table} (StaffId BIGINT, DateOfBirth VARCHAR, Seasons INTEGER, CurrentAbility INTEGER, " +
            string.Concat(StaffProjectionModel.Attributes.Select(a => $"\"{a}\" DOUBLE, ")) + "Inputs VARCHAR);");

    private static void Delete(DuckDBConnection connection, IReadOnlySet<long> ids)
    {
        if (ids.Count == 0) return;
        Ids(connection, ids);
        DuckBuild.Execute(connection, $"DELETE FROM {Table} WHERE StaffId IN (SELECT Id FROM temp.main.staff_projection_ids);");
        DuckBuild.Execute(connection, "DROP TABLE IF EXISTS temp.main.staff_projection_ids;");
    }

    /// <summary>The ids as a temporary table, for the statements that select by them.</summary>
    private static void Ids(DuckDBConnection connection, IReadOnlySet<long> ids)
    {
        DuckBuild.Execute(connection, "CREATE OR REPLACE TEMP TABLE staff_projection_ids (Id BIGINT);");
        using var appender = connection.CreateAppender("temp", "main", "staff_projection_ids");
        foreach (var id in ids)
            appender.CreateRow().AppendValue(id).EndRow();
    }

    /// <summary>The columns this file's table shares with the prior's, quoted and comma-separated.</summary>
    private static string CommonColumns(DuckDBConnection connection, string alias, string prefix = "")
    {
        var here = DuckBuild.Columns(connection, Table);
        using DbCommand read = connection.CreateCommand();
        read.CommandText = "SELECT column_name FROM duckdb_columns() WHERE database_name = $alias AND schema_name = 'main' " +
                           "AND table_name = $table ORDER BY column_index;";
        read.Parameters.Add(new DuckDBParameter("alias", alias));
        read.Parameters.Add(new DuckDBParameter("table", Table));
        using DbDataReader reader = read.ExecuteReader();
        var common = new List<string>();
        while (reader.Read())
            if (here.Contains(reader.GetString(0)))
                common.Add($"{prefix}\"{reader.GetString(0)}\"");
        return string.Join(", ", common);
    }

    private static bool HasTable(DuckDBConnection connection, string alias, string table)
        => DuckBuild.Scalar(connection,
            "SELECT count(*) FROM duckdb_tables() WHERE database_name = $alias AND schema_name = 'main' AND table_name = $table;",
            ("alias", alias), ("table", table)) is { } n && Convert.ToInt64(n, CultureInfo.InvariantCulture) > 0;

    private static bool HasColumn(DuckDBConnection connection, string alias, string table, string column)
        => DuckBuild.Scalar(connection,
            "SELECT count(*) FROM duckdb_columns() WHERE database_name = $alias AND schema_name = 'main' AND table_name = $table AND column_name = $column;",
            ("alias", alias), ("table", table), ("column", column)) is { } n && Convert.ToInt64(n, CultureInfo.InvariantCulture) > 0;

    /// <summary>Runs <paramref name="read"/> with the prior file attached read-only under a fresh alias.</summary>
    private static T WithPrior<T>(DuckDBConnection connection, string priorPath, Func<string, T> read)
    {
        string alias = "prior_staff_" + Guid.NewGuid().ToString("N");
        // ATTACH takes no parameters: the path goes in as a quoted literal.
        DuckBuild.Execute(connection, $"ATTACH '{priorPath.Replace("'", "''")}' AS {alias} (READ_ONLY);");
        try { return read(alias); }
        finally { DuckBuild.Execute(connection, $"DETACH {alias};"); }
    }
}
