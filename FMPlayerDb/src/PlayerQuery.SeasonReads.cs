/*
 * Reads season-level data for players, clubs and league tables from the DuckDB connection held by
 * this partial class. Each method builds SQL text, runs it and maps reader ordinals into contract
 * records. Saves differ in which tables and columns they hold, so methods first check the schema,
 * through DuckCareer helpers or the private Has… probes, and return empty lists, null, zero or
 * false instead of querying absent structures. The private Has… probes keep their answers in
 * nullable instance fields, so later calls reuse the stored value, including a false stored after
 * a DuckDBException. Ids and Labels turn id and season collections into comma-separated SQL lists
 * that are spliced into query text.
 */
using System.Globalization;
using System.Text;
using DuckDB.NET.Data;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.SeasonReview;

namespace FMPlayerDb;

public sealed partial class PlayerQuery : IDisposable
{
    private static string[] SeasonStatColumns => SeasonStatRowReaders.Columns;

    /// <summary>Per-(player, season, slot) games played.</summary>
    public IReadOnlyList<SeasonPositionLine> ReadSeasonPositions(IReadOnlyCollection<long> uniqueIds, IReadOnlyCollection<string> seasons)
    {
        // The checks run before any SQL is built. An empty collection would make Ids or Labels
        // return an empty string and produce an invalid "IN ()" clause, and a table without Games
        // would fail at the SUM.
        var columns = DuckCareer.Columns(_connection, "player_season_positions");
        if (uniqueIds.Count == 0 || seasons.Count == 0 || !columns.Contains("Games"))
            return Array.Empty<SeasonPositionLine>();

        using var command = _connection.CreateCommand();
        // Only invariant-formatted numbers and Labels output, where each label has passed
        // SeasonLabel, are spliced in. COALESCE counts NULL games as 0, and HAVING drops groups
        // whose total is 0. For example, rows with 3, NULL and 2 games for one slot sum to 5 and
        // are kept, while a slot whose only rows are NULL sums to 0 and is left out.
        command.CommandText = $"""
            SELECT p.PlayerUniqueId, p.Season, p.Slot, SUM(COALESCE(p.Games, 0))
            FROM player_season_positions p
            WHERE p.PlayerUniqueId IN ({Ids(uniqueIds)}) AND p.Season IN ({Labels(seasons)})
            GROUP BY p.PlayerUniqueId, p.Season, p.Slot
            HAVING SUM(COALESCE(p.Games, 0)) > 0;
            """;
        var result = new List<SeasonPositionLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(new SeasonPositionLine(DuckValues.Int64(reader.GetValue(0)), DuckValues.String(reader.GetValue(1)), DuckValues.Int32(reader.GetValue(2)), DuckValues.Int32(reader.GetValue(3))));
        return result;
    }

    /// <summary>Every player who appeared for the club in that season's overall stat rows, with their club-form totals.</summary>
    public IReadOnlyList<SeasonClubPlayer> ReadClubSeasonPlayers(long clubId, string season)
    {
        var columns = DuckCareer.Columns(_connection, "player_season_stats");
        // The season is checked against SeasonLabel here because it is later spliced between
        // single quotes in the query text rather than bound as a parameter.
        if (!SeasonLabel.IsMatch(season) || !columns.Contains("Minutes") || !columns.Contains("ClubId"))
            return Array.Empty<SeasonClubPlayer>();

        // This is a minutes-weighted mean over rated rows only: SUM skips the NULL products of
        // unrated rows, and the CASE leaves their minutes out of the divisor. For example, 700
        // over 90 minutes plus 600 over 30 minutes gives (63000 + 18000) / 120 = 675. NULLIF turns
        // a zero divisor into NULL, so a player with no rated minutes gets a NULL rating instead
        // of a division error.
        var rating = columns.Contains("AverageRatingX100")
            ? "CAST(ROUND(SUM(s.AverageRatingX100 * s.Minutes) / NULLIF(SUM(CASE WHEN s.AverageRatingX100 IS NOT NULL THEN s.Minutes END), 0)) AS INTEGER)"
            : "NULL";
        // Without a players table, name and age become NULL literals, and the reader loop maps
        // those to null.
        var joinPlayers = DuckCareer.TableExists(_connection, "players");
        var name = joinPlayers ? "(SELECT p.Name FROM players p WHERE p.UniqueId = t.PlayerUniqueId)" : "NULL";
        var age = joinPlayers ? "(SELECT p.Age FROM players p WHERE p.UniqueId = t.PlayerUniqueId)" : "NULL";
        using var command = _connection.CreateCommand();
        // A player can have several overall rows for the club in one season. The CTE collapses
        // them to one row per player, and arg_max keeps the club name from the row with the most
        // minutes. Apps counts starts plus substitute appearances, and the outer filter drops
        // players whose rows add up to zero appearances.
        command.CommandText = $"""
            WITH t AS (
                SELECT s.PlayerUniqueId, arg_max(s.ClubName, s.Minutes) AS ClubName,
                       SUM(COALESCE(s.Starts, 0) + COALESCE(s.SubAppearances, 0)) AS Apps, SUM(COALESCE(s.Minutes, 0)) AS Minutes,
                       SUM(COALESCE(s.Goals, 0)) AS Goals, SUM(COALESCE(s.Assists, 0)) AS Assists, {rating} AS Rating
                FROM player_season_stats s
                WHERE s.ScopeKey = 'overall' AND s.ClubId = {clubId.ToString(CultureInfo.InvariantCulture)} AND s.Season = '{season}'
                GROUP BY s.PlayerUniqueId)
            SELECT t.PlayerUniqueId, {name}, {age}, t.ClubName, t.Apps, t.Minutes, t.Goals, t.Assists, t.Rating
            FROM t WHERE t.Apps > 0;
            """;
        var result = new List<SeasonClubPlayer>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var playerId = DuckValues.Int64(reader.GetValue(0));
            // Season and club come from the arguments rather than the row. Ordinals 4 to 7 are
            // SUMs over coalesced values, so they are never NULL for a grouped player and are read
            // without a null check.
            result.Add(new SeasonClubPlayer(
                playerId, reader.IsDBNull(1) ? null : DuckValues.String(reader.GetValue(1)), reader.IsDBNull(2) ? null : DuckValues.Int32(reader.GetValue(2)),
                new SeasonStatLine(playerId, season, clubId, reader.IsDBNull(3) ? null : DuckValues.String(reader.GetValue(3)), null,
                    DuckValues.Int32(reader.GetValue(4)), DuckValues.Int32(reader.GetValue(5)), DuckValues.Int32(reader.GetValue(6)), DuckValues.Int32(reader.GetValue(7)),
                    reader.IsDBNull(8) ? null : DuckValues.Int32(reader.GetValue(8)))));
        }
        return result;
    }

    /// <summary>Seasons the club has played table rows for, leaving out the earliest stored season.</summary>
    public IReadOnlyList<int> ReadLeagueHistorySeasons(long clubId)
    {
        // Non-positive club ids return empty without querying. The MIN subquery covers the whole
        // table, not just this club. For example, if stored seasons run 2019 to 2023 and the club
        // has rows for 2019 and 2021, only 2021 is returned. With no ORDER BY, the order of the
        // result is not fixed.
        if (clubId <= 0 || !DuckCareer.TableExists(_connection, "save_league_history"))
            return Array.Empty<int>();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT SeasonStartYear FROM save_league_history\n" +
            "WHERE ClubId = " + clubId.ToString(CultureInfo.InvariantCulture) + " AND Played IS NOT NULL\n  AND SeasonStartYear > (SELECT MIN(SeasonStartYear) FROM save_league_history);";
        var result = new List<int>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            result.Add(DuckValues.Int32(reader.GetValue(0)));
        return result;
    }

    public SeasonLeagueHistory? ReadLeagueHistory(long clubId, int seasonStartYear)
    {
        if (!DuckCareer.TableExists(_connection, "save_league_history")) return null;
        // NULLIF turns an empty ShortName into NULL so that COALESCE falls back to Name.
        var name = DuckCareer.TableExists(_connection, "clubs")
            ? "(SELECT COALESCE(NULLIF(c.ShortName, ''), c.Name) FROM clubs c WHERE c.Id = h.ClubId)" : "NULL";
        var competition = DuckCareer.TableExists(_connection, "competitions") ? "(SELECT c.Name FROM competitions c WHERE c.Id = m.CompetitionId)" : "NULL";
        using var command = _connection.CreateCommand();
        // The CTE picks at most one competition row for the club in that season, preferring the
        // highest Stage and then the most Teams. The outer join returns every club in that same
        // competition ordinal and stage for the season, ordered by table position. If the club has
        // no played row, the CTE is empty and no rows come back.
        command.CommandText = $"""
            WITH m AS (
                SELECT CompetitionOrdinal, CompetitionId, Stage FROM save_league_history
                WHERE ClubId = {clubId.ToString(CultureInfo.InvariantCulture)}
                  AND SeasonStartYear = {seasonStartYear.ToString(CultureInfo.InvariantCulture)} AND Played IS NOT NULL
                ORDER BY Stage DESC, Teams DESC LIMIT 1)
            SELECT m.CompetitionId, {competition}, h.Position, {name}, h.Played, h.Won, h.Drawn, h.Lost,
                   h.GoalsFor, h.GoalsAgainst, h.Points, h.ClubId
            FROM save_league_history h JOIN m ON h.CompetitionOrdinal = m.CompetitionOrdinal AND h.Stage = m.Stage
            WHERE h.SeasonStartYear = {seasonStartYear.ToString(CultureInfo.InvariantCulture)}
            ORDER BY h.Position;
            """;
        long? competitionId = null;
        string? competitionName = null;
        var rows = new List<SeasonTableRowDto>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Every row joins the same single CTE row, so the first non-null competition id and
            // name hold for the whole table, and ??= keeps them.
            competitionId ??= reader.IsDBNull(0) ? null : DuckValues.Int64(reader.GetValue(0));
            competitionName ??= reader.IsDBNull(1) ? null : DuckValues.String(reader.GetValue(1));
            var rowClub = reader.IsDBNull(11) ? (long?)null : DuckValues.Int64(reader.GetValue(11));
            // A missing club name shows as a dash and a NULL Played as 0. The last argument flags
            // the requested club's row. A NULL row club compares unequal, so it is never flagged.
            rows.Add(new SeasonTableRowDto(DuckValues.Int32(reader.GetValue(2)), reader.IsDBNull(3) ? "–" : DuckValues.String(reader.GetValue(3)),
                reader.IsDBNull(4) ? 0 : DuckValues.Int32(reader.GetValue(4)), DuckValues.Int32(reader.GetValue(5)), DuckValues.Int32(reader.GetValue(6)),
                DuckValues.Int32(reader.GetValue(7)), DuckValues.Int32(reader.GetValue(8)), DuckValues.Int32(reader.GetValue(9)), DuckValues.Int32(reader.GetValue(10)), rowClub == clubId));
        }
        // An empty table or a missing competition id yields null rather than a partial result, and
        // an unnamed competition falls back to "League".
        return rows.Count == 0 || competitionId is null ? null : new SeasonLeagueHistory(competitionId.Value, competitionName ?? "League", rows);
    }

    /// <summary>
    /// Duplicates are removed, and invariant formatting limits each entry to digits and an optional
    /// minus sign. An empty input gives an empty string, so callers must guard against empty
    /// collections.
    /// </summary>
    private static string Ids(IEnumerable<long> ids) => string.Join(",", ids.Distinct().Select(id => id.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Labels are de-duplicated ordinally and each one is wrapped in single quotes, so two equal
    /// labels produce one quoted entry. The first label that fails SeasonLabel throws
    /// ArgumentException before any query runs.
    /// </summary>
    private static string Labels(IEnumerable<string> seasons)
    {
        var text = new StringBuilder();
        foreach (var season in seasons.Distinct(StringComparer.Ordinal))
        {
            if (!SeasonLabel.IsMatch(season)) throw new ArgumentException($"Not a season label: {season}", nameof(seasons));
            if (text.Length > 0) text.Append(',');
            text.Append('\'').Append(season).Append('\'');
        }
        return text.ToString();
    }

    private bool HasPlayerScopeIndex()
    {
        // The stored value covers both outcomes. After a DuckDBException, false is stored and the
        // catalogue is not queried again for this instance.
        if (_hasPlayerScopeIndex is { } cached) return cached;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type = 'index' AND name = $name AND tbl_name = 'player_season_stats');";
            DuckParameters.AddNamed(command.Parameters, "$name", PlayerScopeIndex);
            // The assignment stores the probe result in the nullable field, and .Value reads it
            // back as the return value in the same expression.
            return (_hasPlayerScopeIndex = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0).Value;
        }
        catch (DuckDBException)
        {
            return (_hasPlayerScopeIndex = false).Value;
        }
    }

    private bool HasSeasonPercentileTable()
    {
        // This uses the same cache-once pattern as HasPlayerScopeIndex, with the table name bound
        // as a named parameter.
        if (_hasSeasonPercentileTable is { } cached) return cached;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name);";
            DuckParameters.AddNamed(command.Parameters, "$name", "player_season_percentile");
            return (_hasSeasonPercentileTable = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0).Value;
        }
        catch (DuckDBException)
        {
            return (_hasSeasonPercentileTable = false).Value;
        }
    }

    /// <summary>Column names of player_season_percentile. Empty when the table is absent.</summary>
    private IReadOnlySet<string> SeasonPercentileColumnSet()
    {
        // The set is stored even when empty, so an absent or unreadable table is probed only once.
        // LIMIT 0 returns no rows but still exposes the column names through the reader, and
        // lookups ignore case.
        if (_seasonPercentileColumns is not null) return _seasonPercentileColumns;
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (HasSeasonPercentileTable())
        {
            try
            {
                using var command = _connection.CreateCommand();
                command.CommandText = "SELECT * FROM player_season_percentile LIMIT 0;";
                using var reader = command.ExecuteReader();
                for (var i = 0; i < reader.FieldCount; i++) columns.Add(reader.GetName(i));
            }
            catch (DuckDBException)
            {
                // unreadable table: treated as having no columns.
            }
        }
        return _seasonPercentileColumns = columns;
    }

    private bool HasCompetitions()
    {
        // This uses the same cache-once pattern, with the table name written into the SQL rather
        // than bound.
        if (_hasCompetitions is { } cached) return cached;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'competitions');";
            return (_hasCompetitions = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0).Value;
        }
        catch (DuckDBException)
        {
            return (_hasCompetitions = false).Value;
        }
    }

    /// <summary>Whether the season row AND the snapshot both carry a HolderId column - probed once.</summary>
    private bool HasHolderKeys()
        => _hasHolderKeys ??= Probe("SELECT (SELECT COUNT(*) FROM pragma_table_info('player_season_stats') WHERE name = 'HolderId')"
            + "      * (SELECT COUNT(*) FROM pragma_table_info('players') WHERE name = 'HolderId');");


    /// <summary>
    /// ??= stores Probe's answer on first use. Because Probe turns errors into false, a failed
    /// check is cached as false too.
    /// </summary>
    private bool HasHolderTable() => _hasHolderTable ??= Probe("SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'player_holders');");

    /// <summary>
    /// Probe treats any positive scalar as true and does no caching of its own. HasHolderKeys
    /// relies on this by multiplying two column counts, so 1 × 1 reads true while 1 × 0 reads
    /// false. A NULL scalar converts to 0 and so reads false.
    /// </summary>
    private bool Probe(string sql)
    {
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = sql;
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
        catch (DuckDBException)
        {
            return false;
        }
    }

    private bool HasCompetitionTierColumn()
    {
        // This is a cached check for the CompetitionTier column on player_season_stats, and it
        // stores false on any DuckDBException.
        if (_hasCompetitionTierColumn is { } cached) return cached;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM pragma_table_info('player_season_stats') WHERE name = 'CompetitionTier');";
            return (_hasCompetitionTierColumn = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0).Value;
        }
        catch (DuckDBException)
        {
            return (_hasCompetitionTierColumn = false).Value;
        }
    }

    private bool HasDivisionColumn()
    {
        // This is a cached check for the DivisionId column on player_season_stats, using the same
        // pattern.
        if (_hasDivisionColumn is { } cached) return cached;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM pragma_table_info('player_season_stats') WHERE name = 'DivisionId');";
            return (_hasDivisionColumn = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0).Value;
        }
        catch (DuckDBException)
        {
            return (_hasDivisionColumn = false).Value;
        }
    }

    private bool HasPositionListColumns()
    {
        // Only the GamesAtMc column is probed, and its presence is taken to mean that the whole
        // set of position-list columns exists.
        if (_hasPositionListColumns is { } cached) return cached;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM pragma_table_info('player_season_stats') WHERE name = 'GamesAtMc');";
            return (_hasPositionListColumns = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0).Value;
        }
        catch (DuckDBException)
        {
            return (_hasPositionListColumns = false).Value;
        }
    }

    /// <summary>True when at least one season-stat row exists.</summary>
    public bool HasSeasonStats()
    {
        // This is not cached, so each call queries again. A missing table raises DuckDBException,
        // which is reported as false.
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM player_season_stats);";
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
        catch (DuckDBException)
        {
            return false;
        }
    }

    /// <summary>PlayerUniqueId -> name for every player with a stat row for the club.</summary>
    public IReadOnlyDictionary<long, string> ReadClubPlayerNames(long clubId)
    {
        // The club id is bound as a parameter. A failure while reading rows leaves whatever
        // entries were already added, and a repeated UniqueId overwrites its earlier name through
        // the indexer.
        var result = new Dictionary<long, string>();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT p.UniqueId, p.Name FROM players p
                WHERE p.Name IS NOT NULL AND p.UniqueId IN (SELECT DISTINCT PlayerUniqueId FROM player_season_stats WHERE ClubId = $club);
                """;
            command.Parameters.Add(new DuckDBParameter("club", clubId));
            using var reader = command.ExecuteReader();
            while (reader.Read()) result[Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)] = reader.GetString(1);
        }
        catch (DuckDBException)
        {
            // no players or season stats table: no names.
        }
        return result;
    }

    /// <summary>Captured season figures for the given players, optionally leaving out one season, in one batched read.</summary>
    public IReadOnlyList<(long PlayerUniqueId, string Season, int Minutes, int Starts, int SubAppearances, int Goals, int Assists, int PassAttempts)> ReadCapturedFigures(
        IReadOnlyCollection<long> uniqueIds, string? exceptSeason = null)
    {
        // The early return avoids an empty "IN ()" list. Unlike Ids, duplicates are not removed
        // here, which only repeats values inside the IN list.
        var rows = new List<(long, string, int, int, int, int, int, int)>();
        if (uniqueIds.Count == 0) return rows;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT PlayerUniqueId, Season, COALESCE(Minutes, 0), COALESCE(Starts, 0), COALESCE(SubAppearances, 0), COALESCE(Goals, 0), COALESCE(Assists, 0), COALESCE(PassAttempts, 0)"
                + " FROM player_season_stats WHERE PlayerUniqueId IN (" + string.Join(", ", uniqueIds.Select(id => id.ToString(CultureInfo.InvariantCulture))) + ")"
                + (exceptSeason is null ? ";" : " AND Season <> $season;");
            if (exceptSeason is not null) command.Parameters.Add(new DuckDBParameter("season", exceptSeason));
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add((Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture), reader.GetString(1),
                Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture), Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture),
                Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture), Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture),
                Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture), Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture)));
        }
        catch (DuckDBException)
        {
            // no player_season_stats table in this save package.
        }
        return rows;
    }

    /// <summary>
    /// A missing or unreadable table counts as zero rows instead of throwing.
    /// </summary>
    public long CountSeasonStatRows()
    {
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM player_season_stats;";
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (DuckDBException)
        {
            return 0;
        }
    }

    /// <summary>The leagues with captured player stats, for the league filter dropdown. Ordered by reputation, highest first.</summary>
    public IReadOnlyList<LeagueOptionDto> ReadLeagues()
    {
        // Only competitions used as a DivisionId in season stats are listed, with ties in
        // reputation ordered by name. The LEFT JOIN keeps competitions whose nation is not found,
        // giving them a null nation name.
        var leagues = new List<LeagueOptionDto>();
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT c.Id, c.Name, n.Name, c.Reputation
                  FROM competitions c
                  LEFT JOIN nations n ON n.Id = c.NationId
                 WHERE c.Id IN (SELECT DISTINCT DivisionId FROM player_season_stats WHERE DivisionId IS NOT NULL)
                 ORDER BY c.Reputation DESC, c.Name;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                leagues.Add(new LeagueOptionDto(
                    Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture)));
        }
        catch (DuckDBException)
        {
            // no player_season_stats table, or no resolved ids: the filter simply isn't offered.
        }
        return leagues;
    }

    /// <summary>
    /// This delegates to ReadAllSeasons, so it carries the same CurrentSeason cap and the same
    /// empty result on failure.
    /// </summary>
    public IReadOnlyList<string> ReadSeasons()
    {
        return ReadAllSeasons();
    }

    /// <summary>
    /// When CurrentSeason is set, seasons that sort after it as text are excluded. When it is
    /// blank, DBNull is bound, so "$season IS NULL" is true and every season is returned. Results
    /// are newest-first by string order.
    /// </summary>
    private List<string> ReadAllSeasons()
    {
        var seasons = new List<string>();
        var current = CurrentSeason;
        try
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT Season FROM player_season_stats WHERE $season IS NULL OR Season <= $season ORDER BY Season DESC;";
            DuckParameters.AddNamed(command.Parameters, "$season", string.IsNullOrWhiteSpace(current) ? DBNull.Value : current);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                seasons.Add(reader.GetString(0));
        }
        catch (DuckDBException)
        {
            // no season stat table in this save package.
            return new List<string>();
        }

        // Seasons are returned only when the whole read succeeds. The catch above returns a fresh
        // empty list and discards any partial rows.
        return seasons;
    }
}
