/*
 * Reads per-season player data from a DuckDB database: which seasons each history table covers,
 * the recorded scope keys, one player's past snapshots and attributes, and paged or charted
 * season-stat lines. Every query is built as a SQL string. Values go in through named parameters,
 * and the identifiers spliced into the text are first checked against known column lists. Schema
 * probes such as HasHolderKeys and HasCompetitionTierColumn decide which joins and clauses the SQL
 * may use. QuerySeasonStats and ReadChartPoints both wrap the inner select from
 * BuildSeasonStatsSelect, bind the parameter list that the builders filled, and order with
 * SeasonStatsOrderBy. Most single-player and coverage reads turn a DuckDBException into an empty
 * or null result instead of throwing.
 */
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Players;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>Parameterised, read-only queries against a player database.</summary>
public sealed partial class PlayerQuery : IDisposable
{
    /// <summary>Which complete season sets the backround can compare honestly.</summary>
    public IReadOnlyList<SeasonCoverageDto> ReadSeasonCoverage()
    {
        // The current season caps both counts, so seasons after it are left out of the result.
        var current = CurrentSeason;
        var stats = CountPlayersBySeason("player_season_stats", current);
        var attributes = CountPlayersBySeason("player_season_attributes", current);

        // Seasons come from either table, so a season with stats but no attributes still appears,
        // with 0 for the side it lacks. The ordinal descending order puts the newest season first
        // when season strings sort chronologically.
        return stats.Keys.Union(attributes.Keys)
            .OrderDescending(StringComparer.Ordinal)
            .Select(season => new SeasonCoverageDto(
                season,
                stats.GetValueOrDefault(season),
                attributes.GetValueOrDefault(season)))
            .ToList();
    }

    /// <summary>
    /// Returns distinct player counts keyed by season for the given table. The table name is
    /// spliced straight into the SQL, so callers must pass a fixed table name.
    /// </summary>
    private Dictionary<string, int> CountPlayersBySeason(string table, string currentSeason)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);

        try
        {
            using var command = _connection.CreateCommand();
            // When $season is NULL the first test matches every row, so a blank current season
            // counts all seasons; otherwise seasons up to and including the current one are
            // counted.
            command.CommandText =
                $"SELECT Season, COUNT(DISTINCT PlayerUniqueId) FROM {table} WHERE $season IS NULL OR Season <= $season GROUP BY Season;";
            DuckParameters.AddNamed(command.Parameters, "$season",
                string.IsNullOrWhiteSpace(currentSeason) ? DBNull.Value : currentSeason);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                counts[reader.GetString(0)] = Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (DuckDBException)
        {
            // A table that cannot be read reports no seasons.
        }

        return counts;
    }

    /// <summary>The scope keys recorded in the player_season_stats table, 'overall' first.
    /// Empty list when the table cannot be read.</summary>
    public IReadOnlyList<string> ReadScopeKeys()
    {
        var keys = new List<string>();
        try
        {
            using var cmd = _connection.CreateCommand();
            // The boolean sort key is false only for 'overall', and false sorts before true, so
            // 'overall' leads and the other keys follow alphabetically.
            cmd.CommandText = """
                SELECT DISTINCT ScopeKey FROM player_season_stats
                ORDER BY ScopeKey <> 'overall', ScopeKey;
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read()) keys.Add(r.GetString(0));
        }
        catch (DuckDBException) { return Array.Empty<string>(); }
        return keys;
    }

    /// <summary>A player's attribute snapshots from the seasons before the current one,
    /// newest first. Empty when the history cannot be read.</summary>
    public IReadOnlyList<PlayerSnapshotDto> ListSeasonSnapshots(long uniqueId)
    {
        var scope = CurrentSeason;
        // When holder keys exist, rows must carry the holder that the player's record has.
        // COALESCE falls back to the row's own HolderId when no player row exists, which makes the
        // test true, so history without a player record is still returned.
        var holder = HasHolderKeys()
            ? "AND HolderId = COALESCE((SELECT HolderId FROM players WHERE UniqueId = $id), HolderId)"
            : "";
        try
        {
            using var cmd = _connection.CreateCommand();
            // The Season < $season test is strict, so the current season's snapshot is left out.
            // The club is Club unless it is null or empty, then ClubName, and null when both are
            // empty.
            cmd.CommandText = $"""
                SELECT Season, GameDate, Age, CurrentAbility, COALESCE(NULLIF(Club, ''), NULLIF(ClubName, ''))
                FROM player_season_attributes
                WHERE PlayerUniqueId = $id AND ($season IS NULL OR Season < $season) {holder}
                ORDER BY Season DESC, GameDate DESC;
                """;
            DuckParameters.AddNamed(cmd.Parameters, "$id", uniqueId);
            DuckParameters.AddNamed(cmd.Parameters, "$season",
                string.IsNullOrWhiteSpace(scope) ? DBNull.Value : scope);

            var rows = new List<PlayerSnapshotDto>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add(new PlayerSnapshotDto(
                    Season: r.GetString(0),
                    GameDate: r.IsDBNull(1) ? string.Empty : r.GetString(1),
                    Age: r.IsDBNull(2) ? 0 : (int)r.GetInt64(2),
                    CurrentAbility: r.IsDBNull(3) ? 0 : (int)r.GetInt64(3),
                    Club: r.IsDBNull(4) ? null : r.GetString(4)));
            return rows;
        }
        catch (DuckDBException) { return Array.Empty<PlayerSnapshotDto>(); }
    }

    /// <summary>One player's attributes at one completed season, read from the history.
    /// Null when the player has no row at that season or the history cannot be read.</summary>
    public PlayerRow? FindSeasonAttributes(long uniqueId, string season)
    {
        // Snapshot columns, and the score columns the history table holds, are read
        // from the snapshot; every other column from the player's own record.
        var snapshot = new HashSet<string>(
            PlayerAttributeSnapshotColumns.All.Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);
        // Only the score columns that this database's history table actually has join the snapshot
        // set, so the select never names a missing column.
        var snapshotColumns = DuckCareer.Columns(_connection, "player_season_attributes");
        snapshot.UnionWith(SnapshotScoreColumns.Names.Where(snapshotColumns.Contains));
        // Each PlayerRow property is read from the snapshot (a.) if it is a snapshot column, and
        // from the player record (p.) if the players table has it; properties in neither are left
        // out. UniqueId always comes from a.PlayerUniqueId, so it has a value even when the LEFT
        // JOIN finds no player.
        var selectList = string.Join(", ", Properties
            .Where(p => snapshot.Contains(p.Name) || _playerColumns.Contains(p.Name))
            .Select(p => snapshot.Contains(p.Name)
                ? $"a.{p.Name} AS {p.Name}"
                : p.Name == nameof(PlayerRow.UniqueId)
                    ? $"a.PlayerUniqueId AS {p.Name}"
                    : $"p.{p.Name} AS {p.Name}"));

        try
        {
            using var command = _connection.CreateCommand();
            // A LEFT JOIN keeps the season row when the player record is gone or belongs to
            // another holder; the p. columns are then NULL.
            command.CommandText = $"""
                SELECT {selectList}
                FROM player_season_attributes a
                LEFT JOIN players p ON p.UniqueId = a.PlayerUniqueId{(HasHolderKeys() ? " AND p.HolderId = a.HolderId" : "")}
                WHERE a.PlayerUniqueId = $id AND a.Season = $season;
                """;
            DuckParameters.AddNamed(command.Parameters, "$id", uniqueId);
            DuckParameters.AddNamed(command.Parameters, "$season", season);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            // projected is false because the select list uses the property names themselves as
            // aliases.
            var row = Materialise(reader, BuildOrdinalMap(reader, projected: false));

            // Name comes from the player record, so it is null when the join found nothing; it is
            // set to empty so callers get a non-null name.
            row.Name ??= string.Empty;
            return row;
        }
        catch (DuckDBException) { return null; }
    }

    /// <summary>
    /// Returns one page of season-stat lines together with the total number of matching lines. take
    /// and skip become LIMIT and OFFSET.
    /// </summary>
    public SeasonStatsPage QuerySeasonStats(SeasonStatsFilter filter, SortSpec? sort, int take,
        int skip = 0)
    {
        var parameters = new List<(string Name, object? Value)>();

        var innerSql = BuildSeasonStatsSelect(filter, parameters, HasPlayerScopeIndex(),
            SeasonPercentileColumnSet(), HasCompetitionTierColumn(), HasHolderKeys(), HasHolderTable(), NewgenSql,
            HasCompetitions(), HasDivisionColumn(), HasPositionListColumns());

        using var command = _connection.CreateCommand();
        // The window COUNT(*) OVER () is computed before LIMIT, so every returned row carries the
        // full match count and no second query is needed while the page has rows.
        command.CommandText =
            $"SELECT *, COUNT(*) OVER () AS {TotalCountColumn} FROM ({innerSql}){SeasonStatsOrderBy(sort)} LIMIT $take OFFSET $skip;";
        Bind(command, parameters);
        DuckParameters.AddNamed(command.Parameters, "$take", take);
        DuckParameters.AddNamed(command.Parameters, "$skip", skip);

        // Capacity is capped at 512 so a very large take does not preallocate a huge list.
        var rows = new List<SeasonStatRow>(Math.Min(take, 512));
        long total = 0;
        using (var reader = command.ExecuteReader())
        {
            var map = BuildSeasonStatOrdinalMap(reader);
            int totalOrd = reader.GetOrdinal(TotalCountColumn);
            while (reader.Read())
            {
                // Every row holds the same total, so it is read from the first row only.
                if (rows.Count == 0) total = reader.GetInt64(totalOrd);
                rows.Add(MaterialiseSeasonStat(reader, map, filter.Aggregate == SeasonStatAggregator.Average));
            }
        }

        // Skipping past the last match returns no rows and so no window total; a separate count
        // restores it. With skip 0, an empty page really means a total of 0.
        if (rows.Count == 0 && skip > 0)
        {
            using var countCommand = _connection.CreateCommand();
            countCommand.CommandText = $"SELECT COUNT(*) FROM ({innerSql});";
            Bind(countCommand, parameters);
            total = Convert.ToInt64(countCommand.ExecuteScalar() ?? 0L,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        return new SeasonStatsPage(rows, total);
    }

    /// <summary>
    /// Picks the aggregator for one field: a per-field override in the filter wins over the
    /// default. Example: Sum requested for a stored count with PerNinety off stays Sum, but with
    /// PerNinety on and SupportsPer90 true it becomes Average.
    /// </summary>
    private static SeasonStatAggregator Resolve(SeasonStatField field,
        SeasonStatAggregator aggregate, SeasonStatsFilter filter)
    {
        var requested = filter.AggregatorOverrides.TryGetValue(field.Name, out var o)
            ? o : aggregate;
        // A sum holds only for a stored count read raw; anything else falls back
        // to the average.
        bool underWindow = field.IsStored && (!filter.PerNinety || !field.SupportsPer90);
        return requested is SeasonStatAggregator.Sum && !underWindow
            ? SeasonStatAggregator.Average
            : requested;
    }

    private static string AggregatedValue(SeasonStatField field, SeasonStatAggregator aggregator,
        bool perNinety)
    {
        // q. is the alias of the per-season rows being grouped; q.W__ is the weight column that
        // the weighted average uses.
        var column = $"q.{field.Name}";
        // For WeightedAverage, weights count only where the value is non-null. Example: values 2
        // and 4 with weights 100 and 300 give (200 + 1200) / 400 = 3.5. NULLIF turns a zero weight
        // total into NULL instead of a division error.
        string aggregated = aggregator switch
        {
            SeasonStatAggregator.Sum => $"SUM({column})",
            SeasonStatAggregator.Average => $"AVG({column})",
            SeasonStatAggregator.Median => $"MEDIAN({column})",
            SeasonStatAggregator.WeightedAverage =>
                $"SUM({column} * q.W__) / NULLIF(SUM(CASE WHEN {column} IS NOT NULL THEN q.W__ END), 0)",
            SeasonStatAggregator.Min => $"MIN({column})",
            SeasonStatAggregator.Max => $"MAX({column})",
            _ => throw new ArgumentOutOfRangeException(nameof(aggregator)),
        };
        // A role score that needs several seasons stays null until enough
        // seasons carry a value.
        aggregated = field.Score is { MinSeasons: > 1 } score
            ? $"CASE WHEN COUNT({column}) >= {score.MinSeasons} THEN {aggregated} END"
            : aggregated;
        // The alias keeps the field's name, so outer ordering and reading can refer to it by that
        // name.
        return $"{aggregated} AS {field.Name}";
    }

    /// <summary>
    /// How one season's value is read. Percentiles pass through, role scores are
    /// computed from the season's own sums, derived values use their own expression,
    /// and the rest are scaled and, when asked, put per 90 over the minutes that apply.
    /// </summary>
    private static string SeasonStatValue(SeasonStatField field, bool perNinety,
        bool singleSeasonLines)
    {
        // Percentiles are only cast to double; they are not scaled or put per 90.
        if (field.IsPercentile)
            return $"g.{field.Name} * 1.0 AS {field.Name}";

        // Single-season lines cannot meet a multi-season minimum, so the score
        // is null there.
        if (field.Score is { } score)
            return (singleSeasonLines && score.MinSeasons > 1
                    ? "CAST(NULL AS DOUBLE) AS " + field.Name
                    : RoleScoreSql(score) + " AS " + field.Name);

        if (field.Derived is { } derived)
        {
            // For Dropped fields, g.R__ is also handed to the derived expression as its recorded
            // value. AtMcSql.Gate then wraps the expression using the field's AtMc setting.
            string? recorded = field.AtMc == AtMcRecording.Dropped ? "g.R__" : null;
            return AtMcSql.Gate(field.AtMc, "g.R__", derived.SqlExpression("g.", recorded)) + " AS " + field.Name;
        }

        // Stored values are divided by the field's scale: for example, a stored 250 with Scale 100
        // reads as 2.5. The * 1.0 forces double arithmetic so integer columns are not truncated.
        string value = field.Scale == 1 ? $"g.{field.Name} * 1.0" : $"g.{field.Name} * 1.0 / {field.Scale}";
        if (perNinety && field.SupportsPer90)
        {
            // Detail-layer fields are divided by the minutes that were measured, and the rest by
            // all minutes, adjusted by AtMcSql for the field's AtMc setting.
            string minutes = AtMcSql.Minutes(field.AtMc,
                field.IsDetailLayer ? "g.MinutesMeasured" : "g.MinutesAll", "g.R__");
            // Example: 5 goals over 450 minutes gives 5 * 90 / 450 = 1.0. Zero minutes give NULL
            // through NULLIF instead of a division error.
            value = $"({value}) * 90.0 / NULLIF({minutes}, 0)";
        }
        return AtMcSql.Gate(field.AtMc, "g.R__", value) + " AS " + field.Name;
    }

    /// <summary>
    /// One season's role score: the weighted mean of the terms present, for players
    /// of the listed position families, once the terms present carry at least 60%
    /// of the total weight.
    /// </summary>
    private static string RoleScoreSql(SeasonRoleScore score)
    {
        // metric adds up the weights of the terms whose value is present, so dividing numerator by
        // metric averages over present terms only, with missing terms counted as 0 in the
        // numerator.
        string metric = string.Join(" + ", score.Terms.Select(t =>
            $"CASE WHEN {Base(t)} IS NOT NULL THEN {Literal(t.Weight)} ELSE 0 END"));
        string numerator = string.Join(" + ", score.Terms.Select(t =>
            $"COALESCE({Base(t)}, 0) * {Literal(t.Weight)}"));
        // The 1e-9 slack lets exactly 60% pass despite floating-point error. Example: weights 2, 3
        // and 5 give a threshold of 6; if only the 2 and 3 terms are present the score is NULL,
        // and if the 3 and 5 terms are present it is (3a + 5b) / 8.
        string minWeight = Literal(score.Terms.Sum(t => t.Weight) * 0.6 - 1e-9);
        // Family names are written into the SQL as quoted literals, not parameters.
        string families = string.Join(", ", score.Families.Select(f => $"'{f}'"));
        return $"(CASE WHEN g.PositionFamily IN ({families}) AND ({metric}) >= {minWeight} " +
               $"THEN ({numerator}) / ({metric}) END)";
    }

    /// <summary>
    /// Builds the WHERE clause over the season-stats alias s, adding each value parameter it uses
    /// to the shared list. seasons, when given, takes the place of filter.Seasons.
    /// </summary>
    private static string BuildSeasonStatsWhere(SeasonStatsFilter filter,
        List<(string Name, object? Value)> parameters, bool hasTierColumn, bool hasHolderKeys,
        string? newgenSql, bool hasDivisionColumn = false,
        IReadOnlyList<string>? seasons = null)
    {
        seasons ??= filter.Seasons;
        var clauses = new List<string>();

        var scope = filter.ScopeKey;
        if (!string.IsNullOrEmpty(scope))
        {
            parameters.Add(("$scope", scope));
            clauses.Add("s.ScopeKey = $scope");
        }

        // The tier filter is skipped entirely when the table has no CompetitionTier column.
        if (hasTierColumn)
        {
            var tier = filter.CompetitionTier;
            if (!string.IsNullOrEmpty(tier))
            {
                parameters.Add(("$tier", tier));
                clauses.Add("s.CompetitionTier = $tier");
            }
        }

        if (seasons.Count > 0)
        {
            var names = new List<string>(seasons.Count);
            for (int i = 0; i < seasons.Count; i++)
            {
                // Each season gets its own numbered parameter ($season0, $season1, ...), so the IN
                // list stays parameterised for any number of seasons.
                string name = $"$season{i}";
                parameters.Add((name, seasons[i]));
                names.Add(name);
            }
            clauses.Add("s.Season IN (" + string.Join(", ", names) + ")");
        }

        var divisions = filter.DivisionIds;
        if (divisions is not null && divisions.Count > 0)
            clauses.Add(hasDivisionColumn
                ? $"s.DivisionId IN ({string.Join(", ", divisions)})"
                : "FALSE");

        var uniqueIds = filter.PlayerUniqueIds;
        if (uniqueIds is not null)
            clauses.Add(uniqueIds.Count == 0
                ? "0"
                : "s.PlayerUniqueId IN (" + string.Join(", ", uniqueIds) + ")");

        string playerWhere = BuildSeasonStatsPlayerWhere(filter, parameters, newgenSql);
        // With holder keys, the match is on the (UniqueId, HolderId) pair, so a season line only
        // matches the player record of its own holder.
        if (playerWhere.Length > 0)
            clauses.Add(hasHolderKeys
                ? $"(s.PlayerUniqueId, s.HolderId) IN (SELECT UniqueId, HolderId FROM players p WHERE {playerWhere})"
                : $"s.PlayerUniqueId IN (SELECT UniqueId FROM players p WHERE {playerWhere})");

        return clauses.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", clauses);
    }

    /// <summary>
    /// The player-record half of the season-list filter, against the <c>players</c>
    /// table's own columns. Empty when the filter asks nothing of the player.
    /// </summary>
    private static string BuildSeasonStatsPlayerWhere(SeasonStatsFilter filter,
        List<(string Name, object? Value)> parameters, string? newgenSql)
    {
        var clauses = new List<string>();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Backslash-escaping % and _ makes them match literally under ESCAPE '\'. Name and
            // Surname must start with the text; the full birth name may contain it anywhere.
            var escaped = filter.Search.Trim().Replace("%", "\\%").Replace("_", "\\_");
            parameters.Add(("$statSearch", escaped + "%"));
            parameters.Add(("$statSearchAny", "%" + escaped + "%"));
            clauses.Add(@"(Name LIKE $statSearch ESCAPE '\' OR Surname LIKE $statSearch ESCAPE '\' OR FullBirthName LIKE $statSearchAny ESCAPE '\')");
        }
        if (!string.IsNullOrWhiteSpace(filter.Club))
        {
            // Club must start with the text, while ClubName may contain it anywhere.
            var escaped = filter.Club.Trim().Replace("%", "\\%").Replace("_", "\\_");
            parameters.Add(("$statClub", escaped + "%"));
            parameters.Add(("$statClubAny", "%" + escaped + "%"));
            clauses.Add(@"(Club LIKE $statClub ESCAPE '\' OR ClubName LIKE $statClubAny ESCAPE '\')");
        }
        if (filter.NationId is { } nationId)
        {
            parameters.Add(("$statNation", nationId));
            clauses.Add("NationId = $statNation");
        }
        // The newgen filter is applied only when an SQL test for newgens exists; otherwise
        // IsNewgen is ignored.
        if (filter.IsNewgen is { } newgen && newgenSql is not null)
            clauses.Add(newgen ? newgenSql : "NOT " + newgenSql);
        AddSeasonStatRange(clauses, parameters, "Age", "statAge", filter.Age);
        AddSeasonStatRange(clauses, parameters, "WageGbpPerWeek", "statWage", filter.Wage);

        if (filter.PositionColumns.Count > 0)
        {
            // A player listed at ListedFamiliarity or above at any of the chosen
            // positions matches.
            var predicates = new List<string>(filter.PositionColumns.Count);
            foreach (var positionColumn in filter.PositionColumns)
            {
                // Position column names are spliced into the SQL, so each one must be a known
                // column or the call throws.
                if (!KnownColumns.Contains(positionColumn))
                    throw new ArgumentException($"Unknown position column '{positionColumn}'.", nameof(filter));
                predicates.Add($"{positionColumn} >= {ListedFamiliarity}");
            }
            clauses.Add("(" + string.Join(" OR ", predicates) + ")");
        }

        return string.Join(" AND ", clauses);
    }

    /// <summary>
    /// Adds inclusive bounds for one player column, with parameter names built from the prefix,
    /// such as $statAgeMin and $statAgeMax; a missing bound adds nothing.
    /// </summary>
    private static void AddSeasonStatRange(List<string> clauses,
        List<(string Name, object? Value)> parameters, string column, string prefix, ValueRange range)
    {
        if (range.Min is { } min) { parameters.Add(("$" + prefix + "Min", min)); clauses.Add($"{column} >= $" + prefix + "Min"); }
        if (range.Max is { } max) { parameters.Add(("$" + prefix + "Max", max)); clauses.Add($"{column} <= $" + prefix + "Max"); }
    }

    private static string BuildSeasonStatRanges(SeasonStatsFilter filter,
        List<(string Name, object? Value)> parameters)
    {
        var clauses = new List<string>();
        int index = 0;
        // Stat column names are spliced into the SQL, so each one must be a known season-stat
        // field. The index moves on once per entry, so parameter names stay unique even when an
        // entry has only one bound.
        foreach (var (column, range) in filter.StatRanges)
        {
            if (SeasonStatFields.Find(column) is null)
                throw new ArgumentException($"Unknown stat column '{column}'.", nameof(filter));
            if (range.Min is { } min)
            {
                parameters.Add(($"$statMin{index}", min));
                clauses.Add($"{column} >= $statMin{index}");
            }
            if (range.Max is { } max)
            {
                parameters.Add(($"$statMax{index}", max));
                clauses.Add($"{column} <= $statMax{index}");
            }
            index++;
        }
        return clauses.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", clauses);
    }

    /// <summary>Invariant decimal rendering of a double for SQL.</summary>
    private static string Invariant(double value) => value.ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture);


    /// <summary>A chart's points - the matching season lines that have both
    /// coordinates, up to the requested number, with the matching and missing
    /// lines counted.</summary>
    public SeasonStatChartResponse ReadChartPoints(SeasonStatChartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Chart field names are validated before being spliced into the SQL.
        string x = ChartField(request.X, nameof(request.X));
        string y = ChartField(request.Y, nameof(request.Y));
        string? size = request.Size is null ? null : ChartField(request.Size, nameof(request.Size));
        // MaxPoints is clamped to 1 to 5000 points.
        int take = Math.Clamp(request.MaxPoints, 1, 5000);

        var parameters = new List<(string Name, object? Value)>();
        var innerSql = BuildSeasonStatsSelect(request.Filter ?? new SeasonStatsFilter(), parameters,
            HasPlayerScopeIndex(), SeasonPercentileColumnSet(), HasCompetitionTierColumn(), HasHolderKeys(), HasHolderTable(), NewgenSql,
            HasCompetitions(), HasDivisionColumn(), HasPositionListColumns());
        // A line is missing if either coordinate is NULL; the size value can be NULL without
        // making a line missing.
        string missingPredicate = $"({x} IS NULL OR {y} IS NULL)";
        // With no sort given, lines are ordered by minutes, highest first.
        var sort = request.Sort ?? new SortSpec("Minutes", Descending: true);

        using var command = _connection.CreateCommand();
        command.CommandText = $"""
            SELECT UniqueId, COALESCE(Name, '') AS Name, Club, Season, PositionFamily, League,
                   {x} AS X__, {y} AS Y__, {(size is null ? "CAST(NULL AS DOUBLE)" : size)} AS S__,
                   COUNT(*) OVER () AS Matching__,
                   CAST(SUM(CASE WHEN {missingPredicate} THEN 1 ELSE 0 END) OVER () AS BIGINT) AS Missing__
              FROM ({innerSql})
             {SeasonStatsOrderBy(sort).Replace(" ORDER BY ", " ORDER BY " + missingPredicate + ", ", StringComparison.Ordinal)}
             LIMIT $take;
            """;
        Bind(command, parameters);
        DuckParameters.AddNamed(command.Parameters, "$take", take);

        var points = new List<SeasonStatChartPoint>(Math.Min(take, 1024));
        long matching = 0;
        long missing = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Matching__ is at least 1 whenever a row exists, so both window counts are read once,
            // from the first row.
            if (matching == 0)
            {
                matching = Convert.ToInt64(reader.GetValue(9), System.Globalization.CultureInfo.InvariantCulture);
                missing = Convert.ToInt64(reader.GetValue(10), System.Globalization.CultureInfo.InvariantCulture);
            }
            // Because incomplete lines sort last, the first NULL coordinate means no complete
            // lines remain, so the loop stops instead of skipping.
            if (reader.IsDBNull(6)) break;
            if (reader.IsDBNull(7)) break;

            points.Add(new SeasonStatChartPoint(
                UniqueId: reader.GetInt64(0),
                Name: reader.GetString(1),
                Club: reader.IsDBNull(2) ? null : reader.GetString(2),
                Season: reader.GetString(3),
                PositionFamily: reader.IsDBNull(4) ? null : reader.GetString(4),
                League: reader.IsDBNull(5) ? null : reader.GetString(5),
                X: DuckValues.Double(reader.GetValue(6)),
                Y: DuckValues.Double(reader.GetValue(7)),
                Size: reader.IsDBNull(8) ? null : DuckValues.Double(reader.GetValue(8))));
        }

        return new SeasonStatChartResponse(
            Points: points,
            Matching: matching,
            MissingValues: missing,
            Truncated: matching - missing > points.Count);
    }

    private static string ChartField(string name, string parameter) =>
        SeasonStatChart.IsChartable(name)
            ? name
            : throw new ArgumentException($"Unknown chart field '{name}'.", parameter);

    private static string SeasonStatsOrderBy(SortSpec? sort)
    {
        if (sort is null) return string.Empty;
        // The sort column is spliced into the SQL, so it must match a known season-stat column
        // exactly.
        if (!SeasonStatColumns.Any(c => string.Equals(c, sort.Column, StringComparison.Ordinal)))
            throw new ArgumentException($"Unknown sort column '{sort.Column}'.", nameof(sort));
        var dir = sort.Descending ? "DESC" : "ASC";
        var column = sort.Column;
        // For coverage-sensitive fields, partial seasons trail at equal value.
        string partialTail = SeasonStatFields.Find(column) is { CoverageSensitive: true }
            ? "IsPartialDetail, " : string.Empty;
        // NULL values sort last whatever the direction, and UniqueId breaks ties so that page
        // order stays stable across calls.
        return $" ORDER BY {column} IS NULL, {partialTail}{column} {dir}, UniqueId";
    }
}
