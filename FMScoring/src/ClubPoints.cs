namespace FMScoring;

/// <summary>The club component of a player's permit score: the league and continental points the
/// club earned from the player's start there.</summary>
/// <param name="League">Best league points at the club; counted only when the player started in the
/// first team.</param>
/// <param name="Continental">Best continental points at the club.</param>
/// <param name="ContinentalBucket">The best (lowest) continental finish bucket behind
/// <paramref name="Continental"/>, or null when none counted.</param>
/// <param name="ClubName">The club's name, or null when unknown.</param>
/// <param name="LeagueMatchFirst">True when the player's first appearance at the club was for the
/// first team.</param>
/// <param name="AnchorBand">The club's band from the caller's lookup, or null when it has none.</param>
public readonly record struct ClubPoints(
    int League,
    int Continental,
    int? ContinentalBucket,
    string? ClubName,
    bool LeagueMatchFirst,
    int? AnchorBand);

/// <summary>The national component of a player's permit score: the grading of the player's
/// full-country caps, and the population of the team those caps reached.</summary>
/// <param name="Matches">Career full-country caps in the save, one row per match, or empty when none
/// grade.</param>
/// <param name="TeamPlayers">How many distinct players have a full-country cap at the player's team;
/// 0 when none has one.</param>
public readonly record struct NationalRecord(
    IReadOnlyList<FMDatabase.Save.InternationalMatch> Matches,
    int TeamPlayers);

/// <summary>Career records read from a save's <c>save_*</c> tables, keyed by the game's unique
/// identifier: per-window club results and the season first-team starts they attach to.</summary>
public sealed class PermitSaveRecords
{
    /// <summary>Club finishes with Kind >= this are continental; below them, domestic/other.</summary>
    private const int FirstContinentalKind = 7;

    /// <summary>Points by club finish, indexed by kind * 6 + bucket - 1.</summary>
    private static readonly int[] ClubHistoryPoints = [
        6, 5, 4, 3, 2, 1, 5, 4, 3, 2, 1, 0, 4, 3, 2, 1, 0, 0,
        3, 2, 1, 0, 0, 0, 2, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0,
        0, 0, 1, 1, 1, 1,
        10, 7, 2, 0, 0, 0, 9, 6, 1, 0, 0, 0,
        8, 5, 0, 0, 0, 0, 7, 4, 0, 0, 0, 0,
        6, 3, 0, 0, 0, 0, 5, 2, 0, 0, 0, 0, 0, 0];

    private readonly Dictionary<long, List<(DateOnly Date, int Kind, int Bucket)>> _results;
    /// <summary>
    /// Kind is the kind of the player's first appearance at the club, where 0 means first team.
    /// </summary>
    private readonly Dictionary<long, List<(long Club, DateOnly First, int Kind)>> _starts;
    /// <summary>
    /// Only the team with the most caps is kept for each player.
    /// </summary>
    private readonly Dictionary<long, (int Team, List<FMDatabase.Save.InternationalMatch> Matches)> _internationals;
    private readonly Dictionary<int, int> _teamPlayers;
    private readonly Dictionary<int, int> _teamOfNation;
    private readonly Dictionary<long, string> _clubNames;
    private readonly HashSet<long> _livedInScheme;

    private PermitSaveRecords(
        Dictionary<long, List<(DateOnly, int, int)>> results,
        Dictionary<long, List<(long, DateOnly, int)>> starts,
        Dictionary<long, (int, List<FMDatabase.Save.InternationalMatch>)> internationals,
        Dictionary<int, int> teamPlayers,
        Dictionary<int, int> teamOfNation,
        Dictionary<long, string> clubNames,
        HashSet<long> livedInScheme,
        bool sectionsRead)
    {
        _results = results;
        _starts = starts;
        _internationals = internationals;
        _teamPlayers = teamPlayers;
        _teamOfNation = teamOfNation;
        _clubNames = clubNames;
        _livedInScheme = livedInScheme;
        SectionsRead = sectionsRead;
    }

    /// <summary>An empty collection (no save loaded).</summary>
    public static PermitSaveRecords Empty { get; } = new(
        [], [], [], [], [], [], [], sectionsRead: false);

    /// <summary>Whether the split save_* sections were read at all (older databases lack them).</summary>
    public bool SectionsRead { get; }

    /// <summary>Reads the save's club results, season first-team starts and career internationals.</summary>
    /// <param name="schemeNations">Nation ids under the scoring scheme, for the lived-in signal.</param>
    public static PermitSaveRecords Load(
        DuckDB.NET.Data.DuckDBConnection connection,
        IReadOnlySet<int> schemeNations)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(schemeNations);
        // Without club results nothing else is read, even if the other save tables exist.
        if (!FMPlayerDb.DuckBuild.TableExists(connection, "save_club_results")) { return Empty; }

        Dictionary<long, List<(DateOnly Date, int Kind, int Bucket)>> results = new();
        using (DuckDB.NET.Data.DuckDBCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ClubId, ResultDate, Kind, Bucket FROM save_club_results ORDER BY ClubId, Seq;";
            using DuckDB.NET.Data.DuckDBDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows whose date cannot be read as a date are skipped rather than failing the
                // load.
                if (Date(reader.GetValue(1)) is not { } date) { continue; }
                long club = reader.GetInt64(0);
                if (!results.TryGetValue(club, out List<(DateOnly, int, int)>? list))
                {
                    results[club] = list = [];
                }
                list.Add((date, reader.GetInt32(2), reader.GetInt32(3)));
            }
        }

        Dictionary<long, List<(long Club, DateOnly First, int Kind)>> starts = new();
        if (FMPlayerDb.DuckBuild.TableExists(connection, "save_player_club_starts"))
        {
            using DuckDB.NET.Data.DuckDBCommand command = connection.CreateCommand();
            command.CommandText = "SELECT UniqueId, ClubId, FirstPlayed, FirstKind FROM save_player_club_starts;";
            using DuckDB.NET.Data.DuckDBDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A start without a readable first date is dropped. A player whose starts are all
                // dropped has no club points.
                if (Date(reader.GetValue(2)) is not { } first) { continue; }
                long unique = reader.GetInt64(0);
                if (!starts.TryGetValue(unique, out List<(long, DateOnly, int)>? list))
                {
                    starts[unique] = list = [];
                }
                list.Add((reader.GetInt64(1), first, reader.GetInt32(3)));
            }
        }

        // The international sections: every row grouped per player and team, then each player's
        // team with the most matches.
        Dictionary<long, (int Team, List<FMDatabase.Save.InternationalMatch> Matches)> internationals = new();
        Dictionary<int, HashSet<long>> teamMembers = new();
        Dictionary<(int Team, int Nation), int> appsByTeamNation = new();
        if (FMPlayerDb.DuckBuild.TableExists(connection, "save_player_internationals"))
        {
            Dictionary<(long Unique, int Team), List<FMDatabase.Save.InternationalMatch>> grouped = new();
            using (DuckDB.NET.Data.DuckDBCommand command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT i.UniqueId, i.Team, i.Year, i.Month, i.Played, i.Friendly, i.Tournament, p.NationId\n" +
                    "  FROM save_player_internationals i\n" +
                    "  LEFT JOIN players p ON p.UniqueId = i.UniqueId\n" +
                    " ORDER BY i.UniqueId, i.Team, i.Seq;";
                using DuckDB.NET.Data.DuckDBDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    long unique = reader.GetInt64(0);
                    int team = reader.GetInt32(1);
                    var key = (unique, team);
                    // Team membership and the nation tally are counted once per player and team
                    // group, not once per match. So appsByTeamNation counts players.
                    if (!grouped.TryGetValue(key, out List<FMDatabase.Save.InternationalMatch>? matches))
                    {
                        grouped[key] = matches = [];
                        if (!teamMembers.TryGetValue(team, out HashSet<long>? members))
                        {
                            teamMembers[team] = members = [];
                        }
                        members.Add(unique);
                        // NationId comes from a LEFT JOIN and is null for a player missing from
                        // players. Such a player still counts toward the team's population but not
                        // toward its nation.
                        if (!reader.IsDBNull(7))
                        {
                            var pairKey = (team, reader.GetInt32(7));
                            appsByTeamNation[pairKey] = appsByTeamNation.GetValueOrDefault(pairKey) + 1;
                        }
                    }
                    matches.Add(new FMDatabase.Save.InternationalMatch(
                        reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4) != 0,
                        reader.GetInt32(5) != 0, reader.GetInt32(6)));
                }
            }
            foreach (KeyValuePair<(long Unique, int Team), List<FMDatabase.Save.InternationalMatch>> kv in grouped)
            {
                (long unique, int team) = kv.Key;
                List<FMDatabase.Save.InternationalMatch> matches = kv.Value;
                // Strictly greater, so on a tie the team seen first is kept.
                if (!internationals.TryGetValue(unique, out var existing) || matches.Count > existing.Matches.Count)
                {
                    internationals[unique] = (team, matches);
                }
            }
        }

        Dictionary<int, int> teamPlayers = teamMembers.ToDictionary(e => e.Key, e => e.Value.Count);
        // For each nation this picks the team holding the most capped players of that nationality.
        // MaxBy takes the first on ties.
        Dictionary<int, int> teamOfNation = appsByTeamNation
            .GroupBy(v => v.Key.Nation)
            .ToDictionary(g => g.Key, g => g.MaxBy(v => v.Value).Key.Team);

        Dictionary<long, string> clubNames = new();
        using (DuckDB.NET.Data.DuckDBCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Id, Name FROM clubs WHERE Name IS NOT NULL;";
            using DuckDB.NET.Data.DuckDBDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // If an id repeats, the last name read wins.
                clubNames[reader.GetInt64(0)] = reader.GetString(1);
            }
        }

        // Lived in a scoring-scheme country (Flag = 1).
        HashSet<long> livedInScheme = [];
        // An empty scheme set would give an empty IN list, so the query is skipped and nobody
        // counts as having lived in a scheme country.
        if (schemeNations.Count > 0 && FMPlayerDb.DuckBuild.TableExists(connection, "save_person_nation_familiarity"))
        {
            using DuckDB.NET.Data.DuckDBCommand command = connection.CreateCommand();
            command.CommandText =
                "SELECT DISTINCT UniqueId FROM save_person_nation_familiarity WHERE Flag = 1 AND NationId IN (" +
                string.Join(",", schemeNations) + ");";
            using DuckDB.NET.Data.DuckDBDataReader reader = command.ExecuteReader();
            // Convert copes with whichever integer type the column returns.
            while (reader.Read()) { livedInScheme.Add(Convert.ToInt64(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)); }
        }

        // SectionsRead is true only when at least one dated club result was read. A save with
        // empty sections therefore returns null from both record lookups.
        return new PermitSaveRecords(results, starts, internationals, teamPlayers, teamOfNation, clubNames,
            livedInScheme, sectionsRead: results.Count > 0);
    }

    /// <summary>Whether the player lived in a scoring-scheme country (per the save's competency flag).</summary>
    public bool LivedInScheme(long uniqueId) => _livedInScheme.Contains(uniqueId);

    /// <summary>The club-points components from the save's career history at the player's current club
    /// (or, failing that, the player's earliest club), or null when the save records no start.</summary>
    public ClubPoints? ClubPointsOf(long uniqueId, long? currentClubId, DateOnly? gameDate,
        Func<long, int?> bandOfClub)
    {
        // FirstOrDefault yields a zeroed tuple when nothing matches, and the Club > 0 pattern
        // rejects it. The earliest start is then used instead. A current club id of 0 counts as
        // none.
        if (!SectionsRead || !_starts.TryGetValue(uniqueId, out List<(long Club, DateOnly First, int Kind)>? start)
            || start.Count == 0) { return null; }
        (long Club, DateOnly First, int Kind) chosen = currentClubId is { } current && current != 0
            && start.FirstOrDefault(s => s.Club == current) is { Club: > 0 } at
            ? at
            : start.OrderBy(s => s.First).First();

        // The club's results from the player's first appearance up to the game date; league points
        // count only when that first appearance was for the first team.
        int leagueMax = 0;
        int continentalMax = 0;
        int? continentalBucket = null;
        // FirstKind 0 marks a first-team first appearance. Any other kind leaves league points at
        // 0.
        bool firstTeam = chosen.Kind == 0;
        foreach ((DateOnly date, int kind, int bucket) in _results.GetValueOrDefault(chosen.Club) ?? [])
        {
            // A result up to one day before the first appearance still counts. With no game date
            // there is no upper bound.
            if (date < chosen.First.AddDays(-1) || gameDate is { } now && date > now) { continue; }
            // A bucket of 0 or less would land on the previous kind's slots, so such results are
            // dropped.
            if (bucket < 1) { continue; }
            // Index example: kind 0, bucket 1 gives slot 0 and 6 points; kind 7, bucket 1 gives
            // slot 42 and 10 points; kind 8, bucket 2 gives slot 49 and 6 points.
            int point = kind * 6 + bucket - 1;
            // The table holds 80 slots, so a kind or bucket past its end scores 0. For example,
            // kind 13, bucket 3 gives slot 80.
            int score = point >= 0 && point < ClubHistoryPoints.Length ? ClubHistoryPoints[point] : 0;
            if (kind >= FirstContinentalKind)
            {
                // The bucket is the minimum over every continental result in the window, so it
                // need not come from the row that gave the most points.
                continentalMax = Math.Max(continentalMax, score);
                // The best finish grades: the lowest bucket across the continental results.
                continentalBucket = continentalBucket is { } prior ? Math.Min(prior, bucket) : bucket;
            }
            else if (firstTeam)
            {
                leagueMax = Math.Max(leagueMax, score);
            }
        }
        return new ClubPoints(leagueMax, continentalMax, continentalBucket,
            _clubNames.GetValueOrDefault(chosen.Club), firstTeam, bandOfClub(chosen.Club));
    }

    /// <summary>The subject's national-team record: the caps at the subject's team in the save and that
    /// team's capped population, or null when the sections were not read.</summary>
    public NationalRecord? NationalRecordOf(long uniqueId, int? nationId)
    {
        if (!SectionsRead) { return null; }
        if (_internationals.TryGetValue(uniqueId, out (int Team, List<FMDatabase.Save.InternationalMatch> Matches) found))
        {
            return new NationalRecord(found.Matches, _teamPlayers.GetValueOrDefault(found.Team));
        }
        // A player without caps takes the population of his nation's most-populated team, or 0
        // when the nation is unknown or has no team.
        int population = nationId is { } nation && _teamOfNation.TryGetValue(nation, out int team)
            ? _teamPlayers.GetValueOrDefault(team)
            : 0;
        return new NationalRecord([], population);
    }

    /// <summary>
    /// Only DateOnly, DateTime or a yyyy-MM-dd string convert. Anything else, including a database
    /// null, yields null.
    /// </summary>
    private static DateOnly? Date(object value) => value switch
    {
        DateOnly date => date,
        DateTime dateTime => DateOnly.FromDateTime(dateTime),
        string text when DateOnly.TryParseExact(text, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out DateOnly parsed) => parsed,
        _ => null,
    };
}
