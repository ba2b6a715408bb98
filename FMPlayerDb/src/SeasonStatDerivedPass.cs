using System.Data.Common;
using System.Globalization;
using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>
/// Ranks each player's season against his peers into <c>player_season_percentile</c>: for every
/// ranked field, his percentile among the players of his position family that season, among those
/// of his own league, and across every league weighted by league strength.
/// </summary>
/// <remarks>
/// <para>
/// A season line is the player's overall rows of the season added up over his runs; it is ranked
/// once it has <see cref="MinimumMinutes"/> minutes. Stored figures are ranked per 90 minutes,
/// calculated ones by their own formula. A percentile is 0 to 100, one decimal place, and higher
/// is always better: a field where lower is better is ranked the other way round.
/// </para>
/// <para>
/// The family is the one of the position he played most that season, from
/// <c>player_season_positions</c>, else of his best-rated position. A league's strength is its
/// competition's reputation.
/// </para>
/// </remarks>
public sealed class SeasonStatDerivedPass
{
    /// <summary>The minutes a season line needs before it is ranked.</summary>
    public const int MinimumMinutes = 900;

    private const string Stats = "player_season_stats";
    private const string StampKey = "SeasonPercentileStamp";

    /// <summary>FM's position slots by family, as <c>player_season_positions</c> numbers them.</summary>
    private const string SlotFamily =
        "CASE WHEN Slot = 0 THEN 'GK' WHEN Slot IN (1, 3) THEN 'CB' WHEN Slot IN (2, 4, 13, 14) THEN 'FB' " +
        "WHEN Slot IN (5, 7) THEN 'DM-CM' WHEN Slot = 10 THEN 'AM' WHEN Slot IN (6, 8, 9, 11) THEN 'W' " +
        "WHEN Slot = 12 THEN 'ST' END";

    /// <summary>The players' position ratings by family, in the order a tie goes.</summary>
    private static readonly (string Column, string Family)[] RatedFamilies =
    [
        ("PosGoalkeeper", "GK"), ("PosDefenderCentre", "CB"),
        ("PosDefenderLeft", "FB"), ("PosDefenderRight", "FB"), ("PosWingBackLeft", "FB"), ("PosWingBackRight", "FB"),
        ("PosDefensiveMidfielder", "DM-CM"), ("PosMidfielderCentre", "DM-CM"),
        ("PosAttackingMidfielderCentre", "AM"),
        ("PosMidfielderLeft", "W"), ("PosMidfielderRight", "W"),
        ("PosAttackingMidfielderLeft", "W"), ("PosAttackingMidfielderRight", "W"),
        ("PosStriker", "ST"),
    ];

    /// <summary>Creates the percentile table when the file lacks it.</summary>
    public static void EnsurePercentileTable(DbConnection connection)
        => DuckSchema.EnsureTable(connection, PlayerDbSchema.SeasonPercentileTable);

    /// <summary>
    /// Whether the season statistics changed since they were last ranked, or were never ranked.
    /// A file without statistics has nothing to rank.
    /// </summary>
    public static bool NeedsRun(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!DuckBuild.TableExists(connection, Stats) || DuckBuild.Count(connection, $"SELECT COUNT(*) FROM {Stats};") == 0)
        {
            return false;
        }

        return !DuckBuild.TableExists(connection, PlayerDbSchema.SeasonPercentileTable)
            || !DuckBuild.ReadMeta(connection).TryGetValue(StampKey, out string? stamp)
            || stamp != Stamp(connection);
    }

    /// <summary>
    /// Ranks the seasons and writes their percentile rows. Seasons before the file's own whose
    /// ranks the build carried over from the file it replaced (<see cref="SeasonRankCarry"/>) keep
    /// those ranks; the rest are worked out.
    /// </summary>
    /// <param name="replace">Empty the table first, so seasons no longer in the statistics lose their ranks.</param>
    public void Apply(DbConnection connection, bool replace, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        EnsurePercentileTable(connection);
        if (!DuckBuild.TableExists(connection, Stats))
        {
            return;
        }

        HashSet<string> columns = DuckBuild.Columns(connection, Stats);
        string table = PlayerDbSchema.SeasonPercentileTable;
        HashSet<string> target = DuckBuild.Columns(connection, table);
        List<string> carried = CarriedSeasons(connection, target);
        cancellationToken.ThrowIfCancellationRequested();

        using (DbTransaction transaction = connection.BeginTransaction())
        {
            DuckBuild.Execute(connection, replace
                ? $"DELETE FROM {table};"
                : $"DELETE FROM {table} WHERE Season IN (SELECT DISTINCT Season FROM {Stats});");

            if (carried.Count > 0)
            {
                string shared = string.Join(", ", DuckBuild.Columns(connection, SeasonRankCarry.StagedTable)
                    .Where(target.Contains).Select(DuckSql.Ident));
                DuckBuild.Execute(connection,
                    $"INSERT OR REPLACE INTO {table} ({shared}) SELECT {shared} FROM {SeasonRankCarry.StagedTable} " +
                    $"WHERE Season IN ({string.Join(", ", carried.Select((_, i) => "$s" + i))});",
                    [.. carried.Select((season, i) => ("s" + i, (object?)season))]);
            }

            if (columns.Contains("Minutes") && columns.Contains("ScopeKey"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                DuckBuild.Execute(connection, RankSql(connection, columns, target, carried),
                    [.. carried.Select((season, i) => ("s" + i, (object?)season))]);
            }

            DuckBuild.WriteMeta(connection, [new(StampKey, Stamp(connection))]);
            transaction.Commit();
        }
    }

    /// <summary>
    /// The seasons before the file's own whose ranks are staged from the file the build replaced;
    /// none when nothing is staged or the file records no save date.
    /// </summary>
    private static List<string> CarriedSeasons(DbConnection connection, HashSet<string> target)
    {
        var seasons = new List<string>();
        if (!SeasonRankCarry.IsStaged(connection)
            || !DuckBuild.Columns(connection, SeasonRankCarry.StagedTable).Contains("Season")
            || !DuckBuild.ReadMeta(connection).TryGetValue("SaveGameDate", out string? text)
            || !DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
        {
            return seasons;
        }

        using DbCommand command = connection.CreateCommand();
        command.CommandText = $"SELECT DISTINCT Season FROM {SeasonRankCarry.StagedTable} WHERE Season < $season ORDER BY Season;";
        command.Parameters.AddNamed("season", FmSeason.Label(date));
        using DbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                seasons.Add(reader.GetString(0));
            }
        }

        return seasons;
    }

    /// <summary>The INSERT that ranks every season line not in <paramref name="carried"/>.</summary>
    private static string RankSql(DbConnection connection, HashSet<string> columns, HashSet<string> target, List<string> carried)
    {
        // Each ranked field whose inputs the statistics hold, with the value it is ranked on.
        var fields = new List<(SeasonStatField Field, string Value, bool LowerIsBetter)>();
        var summed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SeasonStatField field in SeasonStatFields.RankedFields)
        {
            string[] inputs = field.Derived is { } spec
                ? [.. spec.Numerator.Concat(spec.Denominator).Select(term => term.Field)
                    .Where(name => name is not ("MinutesAll" or "MinutesMeasured"))]
                : [field.Name];
            if (!inputs.All(columns.Contains)
                || !target.Contains(field.Name + SeasonStatFields.PercentileSuffix))
            {
                continue;
            }

            summed.UnionWith(inputs);
            string value = field.Derived is { } derived
                ? derived.SqlExpression("g.")
                : $"g.{DuckSql.Ident(field.Name)} * 90.0 / NULLIF(g.MinutesAll, 0)";
            fields.Add((field, value, field.LowerIsBetter || field.Derived?.LowerIsBetter == true));
        }

        HashSet<string> players = DuckBuild.Columns(connection, "players");
        string[] rated = RatedFamilies.Where(rating => players.Contains(rating.Column)).Select(rating => rating.Column).ToArray();
        string ratedFamily = rated.Length == 0
            ? "CAST(NULL AS VARCHAR)"
            : "CASE " + string.Join(" ", RatedFamilies.Where(rating => rated.Contains(rating.Column)).Select(rating =>
                  $"WHEN p.{rating.Column} = GREATEST({string.Join(", ", rated.Select(column => "p." + column))}) THEN '{rating.Family}'")) + " END";
        bool hasPositions = DuckBuild.TableExists(connection, "player_season_positions");
        bool hasCompetitions = DuckBuild.Columns(connection, "competitions").Contains("Reputation");
        string notCarried = carried.Count == 0 ? "" : $" AND Season NOT IN ({string.Join(", ", carried.Select((_, i) => "$s" + i))})";

        var output = new List<string> { "PlayerUniqueId", "HolderId", "Season", "PositionFamily", "DivisionId" };
        var ranks = new List<string>
        {
            "v.PlayerUniqueId", "v.HolderId", "v.Season", "v.PositionFamily", "v.DivisionId",
        };
        for (int i = 0; i < fields.Count; i++)
        {
            var (field, _, lower) = fields[i];
            string order = $"v.v{i}{(lower ? " DESC" : "")}";
            string Rank(string partition) =>
                $"CASE WHEN v.v{i} IS NOT NULL THEN ROUND(100.0 * percent_rank() OVER (PARTITION BY {partition}, v.v{i} IS NULL ORDER BY {order}), 1) END";
            string weighted = $"v.v{i} {(lower ? "/" : "*")} v.Strength";
            output.Add(field.Name + SeasonStatFields.PercentileSuffix);
            ranks.Add(Rank("v.Season, v.PositionFamily"));
            output.Add(field.Name + SeasonStatFields.LeaguePercentileSuffix);
            ranks.Add(Rank("v.Season, v.PositionFamily, v.DivisionId"));
            output.Add(field.Name + SeasonStatFields.WeightedPercentileSuffix);
            ranks.Add($"CASE WHEN v.v{i} IS NOT NULL THEN ROUND(100.0 * percent_rank() OVER (PARTITION BY v.Season, v.PositionFamily, v.v{i} IS NULL ORDER BY {weighted}{(lower ? " DESC" : "")}), 1) END");
        }

        string sums = string.Join("", summed.Where(name => !name.Equals("Minutes", StringComparison.OrdinalIgnoreCase))
            .Select(name => $", SUM({DuckSql.Ident(name)}) AS {DuckSql.Ident(name)}"));
        string values = string.Join("", fields.Select((field, i) => $", {field.Value} AS v{i}"));
        string holder = columns.Contains("HolderId") ? "HolderId" : "0";
        string division = columns.Contains("DivisionId") ? "arg_max(DivisionId, Minutes)" : "CAST(NULL AS BIGINT)";
        // League strength: the competition's reputation, with a floor so a league FM records none
        // for still counts for something.
        string strength = hasCompetitions
            ? "GREATEST(COALESCE((SELECT c.Reputation FROM competitions c WHERE c.Id = b.DivisionId), 0), 1000) / 10000.0"
            : "1.0";
        string played = hasPositions
            ? $"(SELECT {SlotFamily} FROM (SELECT Slot, SUM(Games) AS Games FROM player_season_positions sp " +
              "WHERE sp.PlayerUniqueId = b.PlayerUniqueId AND sp.HolderId = b.HolderId AND sp.Season = b.Season " +
              "GROUP BY Slot ORDER BY Games DESC, Slot LIMIT 1))"
            : "CAST(NULL AS VARCHAR)";

        return $"""
            INSERT OR REPLACE INTO {PlayerDbSchema.SeasonPercentileTable} ({string.Join(", ", output.Select(DuckSql.Ident))})
            WITH b AS (
                SELECT PlayerUniqueId, {holder} AS HolderId, Season, {division} AS DivisionId,
                       SUM(Minutes) AS MinutesAll, SUM(Minutes) AS MinutesMeasured{sums}
                  FROM {Stats}
                 WHERE ScopeKey = 'overall'{notCarried}
                 GROUP BY PlayerUniqueId, {holder}, Season
                HAVING SUM(Minutes) >= {MinimumMinutes}
            ), g AS (
                SELECT b.*, COALESCE({played}, {ratedFamily}) AS PositionFamily, {strength} AS Strength
                  FROM b LEFT JOIN players p ON p.UniqueId = b.PlayerUniqueId
            ), v AS (
                SELECT g.PlayerUniqueId, g.HolderId, g.Season, g.PositionFamily, g.DivisionId, g.Strength{values}
                  FROM g
            )
            SELECT {string.Join(",\n       ", ranks)}
              FROM v;
            """;
    }

    /// <summary>What the statistics are now, to tell whether they changed since the last ranking.</summary>
    private static string Stamp(DbConnection connection)
    {
        HashSet<string> columns = DuckBuild.Columns(connection, Stats);
        string minutes = columns.Contains("Minutes") ? "COALESCE(SUM(Minutes), 0)" : "0";
        string date = columns.Contains("GameDate") ? "COALESCE(MAX(GameDate), '')" : "''";
        return DuckBuild.Scalar(connection,
            $"SELECT CAST(COUNT(*) AS VARCHAR) || ':' || CAST({minutes} AS VARCHAR) || ':' || {date} FROM {Stats};") as string ?? "";
    }
}
