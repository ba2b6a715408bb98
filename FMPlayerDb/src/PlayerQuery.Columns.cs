using System.Globalization;
using System.Reflection;
using System.Text;
using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>The player columns a query reads, how each one is selected, and the season-list SQL.</summary>
public sealed partial class PlayerQuery : IDisposable
{
    static PlayerQuery()
    {
        // Every settable PlayerRow property is a column a row can be filled from. The properties
        // the query computes itself lead the array, at their InternalPlayerProperty slots, so
        // Materialise finds them by a fixed index.
        var all = typeof(PlayerRow).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .ToList();
        var internals = Enum.GetValues<InternalPlayerProperty>().Select(p => all.Single(a => a.Name == InternalPropertyName(p))).ToList();
        Properties = [.. internals, .. all.Except(internals)];
        KnownColumns = new HashSet<string>(Properties.Select(p => p.Name), StringComparer.Ordinal);
    }

    /// <summary>The PlayerRow properties the query computes rather than reads as stored, each
    /// numbered by its place at the head of <see cref="Properties"/>.</summary>
    private enum InternalPlayerProperty
    {
        /// <summary><c>IsNewgen</c>: the newgen rule over the id band and the person flags.</summary>
        IsGeneratedWonderkid,
    }

    private static string InternalPropertyName(InternalPlayerProperty property) => property switch
    {
        InternalPlayerProperty.IsGeneratedWonderkid => nameof(PlayerRow.IsNewgen),
        _ => throw new ArgumentOutOfRangeException(nameof(property)),
    };

    /// <summary>Column names the squad, loan and incoming reads name beside the player's own
    /// columns. Those the players table does not store read nothing.</summary>
    private static class ColumnNames
    {
        public const string UniqueId = nameof(PlayerRow.UniqueId);
        public const string ClubId = nameof(PlayerRow.ClubId);
        public const string FullName = nameof(PlayerRow.Name);
        public const string FirstTeamCode = nameof(FirstTeamCode);
        public const string ReservesTeamCode = nameof(ReservesTeamCode);
        public const string YouthTeamCode = nameof(YouthTeamCode);
        public const string IsInjured = nameof(IsInjured);
        public const string AvailableForTeamCode = nameof(AvailableForTeamCode);
        public const string InjuryDaysRemaining = nameof(InjuryDaysRemaining);
        public const string InjuryEndStatus = nameof(InjuryEndStatus);
        public const string InjuryInjuryType = nameof(InjuryInjuryType);
        public const string InjuryInjuryBodyPart = nameof(InjuryInjuryBodyPart);
        public const string LoanOriginalClubId = nameof(LoanOriginalClubId);
        public const string LoanEndDate = nameof(LoanEndDate);
        public const string LoanLoanFee = nameof(LoanLoanFee);
        public const string LoanWageContribution = nameof(LoanWageContribution);
        public const string LoanIsWageSplit = nameof(LoanIsWageSplit);
        public const string LoanIsAutoRecall = nameof(LoanIsAutoRecall);
        public const string OutIsMuted = nameof(OutIsMuted);
    }

    /// <summary>
    /// The SELECT list of a player read over <c>players p</c>: every stored column the file has,
    /// the newgen rule, and the computed columns - tactical fit (joined as tf when
    /// <paramref name="joinTactical"/>), pair averages (when <paramref name="pair"/> is given) and
    /// Peak columns (when the projection is joined as <paramref name="peakJoined"/>). A non-null
    /// <paramref name="columns"/> limits the computed columns to those it names; the stored ones
    /// cost the scan nothing and are always read.
    /// </summary>
    private string SelectList(bool projected, IReadOnlyCollection<string>? columns, bool joinTactical = false,
        PairAverageSpec? pair = null, string? peakJoined = null)
    {
        var cacheable = columns == null && !joinTactical && pair == null;
        if (cacheable)
        {
            var cached = (projected, peakJoined != null) switch
            {
                (false, false) => _selectCurrent,
                (true, false) => _selectProjected,
                (false, true) => _selectCurrentPeakJoined,
                _ => _selectProjectedPeakJoined,
            };
            if (cached != null) return cached;
        }

        var wanted = columns == null ? null : new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        bool Wanted(string column) => wanted == null || wanted.Contains(column);

        var items = new List<string>(Properties.Length);
        foreach (var name in AlwaysRead.Concat(Properties.Select(p => p.Name).Where(n => !AlwaysRead.Contains(n))))
        {
            string? sql;
            if (TacticalFitSql.Columns.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                sql = joinTactical && Wanted(name) ? TacticalFitAlias + "." + name : null;
            }
            else if (PairAverageColumns.Names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                sql = pair != null && Wanted(name) ? PairAverage(name, pair, c => Column(c, projected, peakJoined)) : null;
            }
            else if (IsPeakColumn(name))
            {
                sql = peakJoined != null && Wanted(name) ? Column(name, projected, peakJoined) : null;
            }
            else
            {
                sql = Column(name, projected, peakJoined);
            }

            // A column the file cannot supply is left out, and its property keeps its default.
            if (sql is null or "NULL") continue;
            items.Add(sql + " AS " + name);
        }

        var list = string.Join(", ", items);
        if (cacheable)
        {
            switch (projected, peakJoined != null)
            {
                case (false, false): _selectCurrent = list; break;
                case (true, false): _selectProjected = list; break;
                case (false, true): _selectCurrentPeakJoined = list; break;
                default: _selectProjectedPeakJoined = list; break;
            }
        }

        return list;
    }

    /// <summary>Whether a property holds a whole number the integer read can carry.</summary>
    private static bool IsIntColumn(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        return underlying == typeof(int) || underlying == typeof(long) || underlying == typeof(short)
            || underlying == typeof(byte) || underlying == typeof(sbyte) || underlying == typeof(ushort)
            || underlying == typeof(uint);
    }

    /// <summary>
    /// One training area's star rating as a staff column, <c>Stars{area}</c>: the weighted coach
    /// attributes plus the mental attributes at 2x, rated as <see cref="IxreVia.Contracts.Staff.StaffTrainingStars.Stars"/>
    /// rates them (half stars, 0.5 to 5).
    /// </summary>
    private static string TrainingStarsSql(string area, IReadOnlyDictionary<string, double> weights, string mental)
    {
        var coaches = string.Join(" + ", weights.Select(w => $"{Literal(w.Value)} * COALESCE(\"{w.Key}\", 0)"));
        var score = $"({coaches} + 2 * COALESCE({mental}, 0))";
        return $"LEAST(5.0, GREATEST(0.5, FLOOR(2.0 * {score} / 60.0 + 1) / 2.0)) AS \"Stars{area}\"";
    }

    /// <summary>
    /// The season list as SQL: one line per player and season from <c>player_season_stats</c>
    /// (the overall scope unless the filter names another), or, when the filter sets an
    /// aggregate, one line per player combining the selected seasons. Every column
    /// <see cref="SeasonStatRowReaders.Columns"/> names is in it, the stat ranges applied last.
    /// </summary>
    private static string BuildSeasonStatsSelect(SeasonStatsFilter filter, List<(string Name, object? Value)> parameters,
        bool hasPlayerScopeIndex, IReadOnlySet<string> percentileColumns, bool hasTierColumn, bool hasHolderKeys,
        bool hasHolderTable, string? newgenSql, bool hasCompetitions, bool hasDivisionColumn, bool hasPositionListColumns)
    {
        var where = BuildSeasonStatsWhere(filter, parameters, hasTierColumn, hasHolderKeys, newgenSql, hasDivisionColumn);
        var perNinety = filter.PerNinety;
        var combined = filter.Aggregate is not null;
        var holder = hasHolderKeys ? "s.HolderId" : "0";
        var stored = SeasonStatFields.All.Where(f => f.IsStored).ToList();
        var detail = stored.Where(f => f.IsDetailLayer).Select(f => "s." + f.Name).ToList();
        var hasDetail = detail.Count == 0 ? "FALSE" : $"COALESCE({string.Join(", ", detail)}) IS NOT NULL";

        // The season's figures: its rows (one per run) summed, with where most minutes were played.
        var sums = new StringBuilder();
        foreach (var field in stored)
            sums.Append(", SUM(s.").Append(field.Name).Append(") AS ").Append(field.Name);
        var atMc = hasPositionListColumns
            ? "SUM(s.GamesAtMc) * 1.0 / NULLIF(SUM(COALESCE(s.Starts, 0) + COALESCE(s.SubAppearances, 0)), 0)"
            : "CAST(NULL AS DOUBLE)";
        var seasons = $"""
            SELECT s.PlayerUniqueId AS UniqueId, {holder} AS HolderId, s.Season, s.ScopeKey,
                   arg_max(s.Club, s.Minutes) AS SeasonClub, arg_max(s.ClubName, s.Minutes) AS SeasonClubName,
                   arg_max(COALESCE(s.NationName, s.Nation), s.Minutes) AS SeasonNation, arg_max(s.NationCode, s.Minutes) AS SeasonNationCode,
                   {(hasDivisionColumn ? "arg_max(s.DivisionId, s.Minutes)" : "CAST(NULL AS BIGINT)")} AS DivisionId,
                   {(hasTierColumn ? "arg_max(s.CompetitionTier, s.Minutes)" : "CAST(NULL AS VARCHAR)")} AS CompetitionTier,
                   SUM(s.Minutes) AS MinutesAll, SUM(CASE WHEN {hasDetail} THEN s.Minutes END) AS MinutesMeasured,
                   {atMc} AS AtMcShare{sums}
              FROM player_season_stats s
              {where}
             GROUP BY s.PlayerUniqueId, {holder}, s.Season, s.ScopeKey
            """;

        // The percentiles of the peers asked for, the position family, and the share recorded.
        var peers = filter.PercentilePeers ?? SeasonPercentilePeers.AllLeagues;
        var hasPercentiles = percentileColumns.Count > 0;
        var line = new StringBuilder("SELECT b.*");
        foreach (var field in SeasonStatFields.All.Where(f => f.IsPercentile))
        {
            var column = SeasonStatFields.PercentileColumn(field, peers);
            line.Append(", ").Append(percentileColumns.Contains(column) ? "pc." + column : "CAST(NULL AS DOUBLE)")
                .Append(" AS ").Append(field.Name);
        }
        line.Append(", ").Append(percentileColumns.Contains("PositionFamily") ? "pc.PositionFamily" : "CAST(NULL AS VARCHAR)")
            .Append(" AS PositionFamily");
        // Kilometres per 90 of measured minutes: a full recording runs ~10 km, so a lower figure
        // is the share of the player's minutes the game recorded in full.
        const string km = "(b.DistanceKilometresX10 / 10.0 * 90.0 / NULLIF(b.MinutesMeasured, 0))";
        // DuckDB's LEAST passes over a NULL, so the cap at 1 is a CASE, which keeps it.
        static string Capped(string share) => $"CASE WHEN {share} > 1.0 THEN 1.0 ELSE {share} END";
        line.Append($", {km} AS KmPerNinety, COALESCE({Capped("b.AtMcShare")}, {Capped($"{km} / {Invariant(AtMcCoverage.FullKmPerNinety)}")}, 1.0) AS R__");
        line.Append(" FROM b");
        if (hasPercentiles)
        {
            line.Append(" LEFT JOIN player_season_percentile pc ON pc.PlayerUniqueId = b.UniqueId AND pc.Season = b.Season")
                .Append(hasHolderKeys ? " AND pc.HolderId = b.HolderId" : "");
        }

        // Each season's value of every field.
        var values = new StringBuilder();
        foreach (var field in SeasonStatFields.All)
            values.Append(", ").Append(SeasonStatValue(field, perNinety, !combined));
        var lines = $"""
            SELECT g.UniqueId, g.HolderId, g.Season, g.ScopeKey, g.SeasonClub, g.SeasonClubName, g.SeasonNation,
                   g.SeasonNationCode, g.DivisionId, g.CompetitionTier, g.PositionFamily, g.MinutesAll,
                   g.MinutesMeasured, g.DistanceKilometresX10 AS Km__, g.KmPerNinety, g.R__,
                   SEASON_WEIGHT(g.MinutesAll, g.Season) AS W__{values}
              FROM g
            """;

        // One line per season, or the selected seasons combined per player.
        var league = hasCompetitions && hasDivisionColumn ? "(SELECT c.Name FROM competitions c WHERE c.Id = q.DivisionId)" : "CAST(NULL AS VARCHAR)";
        string body;
        if (!combined)
        {
            var fields = string.Join(", ", SeasonStatFields.All.Select(f => "q." + f.Name));
            body = $"""
                SELECT q.UniqueId, q.HolderId, q.Season, q.ScopeKey, q.SeasonClub, q.SeasonClubName, q.SeasonNation, q.SeasonNationCode,
                       q.CompetitionTier, q.PositionFamily, {league} AS League,
                       CASE WHEN q.MinutesAll > 0 THEN 1 ELSE 0 END AS SeasonCount,
                       CASE WHEN q.MinutesMeasured > 0 THEN 1 ELSE 0 END AS DetailSeasonCount,
                       q.KmPerNinety AS DetailKmPerNinety, q.R__ AS RecordedShare, {fields}
                  FROM q
                """;
        }
        else
        {
            var fields = string.Join(", ", SeasonStatFields.All.Select(f =>
                AggregatedValue(f, Resolve(f, filter.Aggregate!.Value, filter), perNinety)));
            body = $"""
                SELECT q.UniqueId, q.HolderId,
                       CASE WHEN MIN(q.Season) = MAX(q.Season) THEN MIN(q.Season) ELSE MIN(q.Season) || '–' || MAX(q.Season) END AS Season,
                       q.ScopeKey, arg_max(q.SeasonClub, q.MinutesAll) AS SeasonClub, arg_max(q.SeasonClubName, q.MinutesAll) AS SeasonClubName,
                       arg_max(q.SeasonNation, q.MinutesAll) AS SeasonNation, arg_max(q.SeasonNationCode, q.MinutesAll) AS SeasonNationCode,
                       arg_max(q.CompetitionTier, q.MinutesAll) AS CompetitionTier, arg_max(q.PositionFamily, q.MinutesAll) AS PositionFamily,
                       arg_max({league}, q.MinutesAll) AS League,
                       COUNT(DISTINCT CASE WHEN q.MinutesAll > 0 THEN q.Season END) AS SeasonCount,
                       COUNT(DISTINCT CASE WHEN q.MinutesMeasured > 0 THEN q.Season END) AS DetailSeasonCount,
                       SUM(q.Km__) / 10.0 * 90.0 / NULLIF(SUM(q.MinutesMeasured), 0) AS DetailKmPerNinety,
                       SUM(q.R__ * q.MinutesAll) / NULLIF(SUM(q.MinutesAll), 0) AS RecordedShare, {fields}
                  FROM q
                 GROUP BY q.UniqueId, q.HolderId, q.ScopeKey
                """;
        }

        // The player's own record names him where he still holds the id; else the season's.
        var join = hasHolderKeys ? "p.UniqueId = l.UniqueId AND p.HolderId = l.HolderId" : "p.UniqueId = l.UniqueId";
        var holderName = hasHolderTable ? "(SELECT h.Name FROM player_holders h WHERE h.HolderId = l.HolderId)" : "NULL";
        var detailFloor = $"CASE WHEN COALESCE(p.IsGoalkeeper, 0) = 1 OR l.PositionFamily = 'GK' THEN {Invariant(DetailCoverage.GoalkeeperKmPerNinety)} ELSE {Invariant(DetailCoverage.OutfieldKmPerNinety)} END";
        var statColumns = string.Join(", ", SeasonStatFields.All.Select(f => "l." + f.Name));
        return $"""
            WITH b AS (
            {seasons}
            ), g AS (
            {line}
            ), q AS (
            {lines}
            ), l AS (
            {body}
            )
            SELECT * FROM (
                SELECT l.UniqueId, l.HolderId, COALESCE(p.Name, {holderName}) AS Name, p.PositionSummary, p.Age, p.WageGbpPerWeek,
                       COALESCE(p.NationName, p.Nation, l.SeasonNation) AS Nation, COALESCE(p.NationCode, l.SeasonNationCode) AS NationCode,
                       COALESCE(p.Club, l.SeasonClub) AS Club, COALESCE(p.ClubName, l.SeasonClubName) AS ClubName,
                       l.Season, l.ScopeKey, l.SeasonCount, l.DetailSeasonCount, l.DetailKmPerNinety,
                       COALESCE(l.DetailKmPerNinety < {detailFloor}, FALSE) AS IsPartialDetail, l.RecordedShare,
                       {statColumns}, l.PositionFamily, l.League, l.CompetitionTier
                  FROM l LEFT JOIN players p ON {join}
                 WHERE l.SeasonCount > 0 AND l.SeasonCount >= {Math.Max(1, filter.MinSeasons).ToString(CultureInfo.InvariantCulture)}
            ) {BuildSeasonStatRanges(filter, parameters)}
            """;
    }

    /// <summary>Drops the layouts cached under <paramref name="alias"/>, which a career file attached
    /// again (after a write) takes: the file under it may have changed.</summary>
    internal static void ForgetSchema(string alias)
    {
        foreach (var key in SchemaCache.Keys.Where(k => k.CareerAlias == alias || k.SaveAlias == alias))
            SchemaCache.TryRemove(key, out _);
    }
}
