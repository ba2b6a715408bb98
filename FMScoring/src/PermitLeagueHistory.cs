using System.Data.Common;
using System.Globalization;
using DuckDB.NET.Data;
using FMPlayerDb;

namespace FMScoring;

/// A player's divisional appearances: each spell weighted by the share of a season
/// played in a league band.
///
/// Prefers the match log: `save_player_appearances`, one row per club, season, band,
/// kind. Falls back to the aggregate `player_league_seasons` and `player_season_stats` rows
/// when the save carried no match log.
/// `Known` is false for true day-zero saves (no stints, no match log): everyone is treated as
/// being at their current level, as before.
public sealed class PermitLeagueHistory
{
    /// <summary>
    /// Best band of a club's own division and its parent's, where a lower number is the higher
    /// league. A club with neither division known is absent.
    /// </summary>
    readonly Dictionary<long, int> _clubBand;
    readonly Dictionary<long, long> _parent;
    readonly Dictionary<long, List<(long Club, LeagueSpell Spell)>> _spells;
    /// <summary>
    /// Band of the club's own division alone, with no parent fallback.
    /// </summary>
    readonly Dictionary<long, int> _ownBand;

    /// <summary>
    /// Private: Load is the only way to build one.
    /// </summary>
    PermitLeagueHistory(Dictionary<long, int> clubBand, Dictionary<long, int> ownBand,
        Dictionary<long, long> parent, Dictionary<long, List<(long, LeagueSpell)>> spells,
        bool known, bool logged)
        { _clubBand = clubBand; _ownBand = ownBand; _parent = parent; _spells = spells;
          Known = known; Logged = logged; }

    public bool Known { get; }

    /// The spells are match-log spells: each counted phase carries the league the stint was
    /// played in and every phase carries the shirt band, so a recompile down a level shows
    /// as a down phase without touching the permit rule and a transfer lands where it was
    /// played. False for the aggregate fallback, whose all-phases rows carry
    /// no shirt band; recompiling there keeps the club phases.
    public bool Logged { get; }

    /// Current levels fall back to a parent club — players on loan from a big club have a
    /// squad-selection row for the loan club, with no career stint there.
    public int? BandOfClub(long? clubId)
        => clubId is { } id && _clubBand.TryGetValue(id, out var b) ? b : null;

    /// <summary>
    /// Returns the spells for a player by UniqueId, with bands recompiled against the current club.
    /// An unknown player gets an empty list.
    /// </summary>
    public IReadOnlyList<LeagueSpell> SpellsOf(long uniqueId, long? currentClubId)
    {
        if (!_spells.TryGetValue(uniqueId, out var s)) return Array.Empty<LeagueSpell>();
        if (Logged)
        {
            // Spells at the current club take that club's own league band; spells outside
            // bands 1–6 are dropped.
            int own = currentClubId is { } id && _ownBand.TryGetValue(id, out var b) ? b : 6;
            // Club id 0 never matches. A current club with no known division falls back to band 6.
            // The 1–6 filter runs after that substitution.
            return s.Select(e => currentClubId is { } club && club != 0 && e.Club == club
                        ? e.Spell with { Band = own } : e.Spell)
                    .Where(e => e.Band is >= 1 and <= 6).ToList();
        }
        // Aggregate path: a spell at the current club, or at a club whose parent is the current
        // club, is raised to the current band only when that band is better. For example, a spell
        // in band 4 with a current band of 2 becomes band 2. A missing parent reads as 0, which
        // the id != 0 guard keeps from matching.
        var current = BandOfClub(currentClubId);
        return s.Select(e => currentClubId is { } id && id != 0 && (e.Club == id ||
                (_parent.GetValueOrDefault(e.Club) == id))
            && current is { } c && c < e.Spell.Band
            ? e.Spell with { Band = c } : e.Spell).ToList();
    }

    /// <summary>
    /// Throws on a null connection. With no game date, no season window applies.
    /// </summary>
    public static PermitLeagueHistory Load(DuckDBConnection connection, DateOnly? gameDate)
    {
        ArgumentNullException.ThrowIfNull(connection);
        bool hasParents = DuckBuild.TableExists(connection, "save_club_parents");
        bool hasPls = DuckBuild.TableExists(connection, "player_league_seasons");
        bool hasStats = DuckBuild.TableExists(connection, "player_season_stats");
        var clubBand = new Dictionary<long, int>();
        // A shirt's own league, for recompiling a move down from the league the spell
        // was played in down to the team's (`--league-bands` is a difficulty axis).
        var ownBand = new Dictionary<long, int>();
        var division = new Dictionary<long, long>();
        var parents = new Dictionary<long, long>();
        if (hasParents)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT ClubId, ParentClubId FROM save_club_parents;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) parents[Long(r, 0)!.Value] = Long(r, 1)!.Value;
        }
        using (var cmd = connection.CreateCommand())
        {
            // The parent's division is joined so a reserve side can take its parent's band.
            cmd.CommandText = hasParents
                ? "SELECT cs.ClubId, cs.DivisionId, parent.DivisionId\n" +
                  "  FROM club_state cs\n" +
                  "  LEFT JOIN save_club_parents link ON link.ClubId = cs.ClubId\n" +
                  "  LEFT JOIN club_state parent ON parent.ClubId = link.ParentClubId;"
                : "SELECT ClubId, DivisionId, NULL FROM club_state;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long club = Long(r, 0)!.Value;
                if (Long(r, 1) is { } d)
                {
                    division[club] = d;
                    ownBand[club] = GbeLeagueBands.BandOf(d)!.Value;
                }
                // Null only when neither division maps to a band, and such a club stays out of
                // clubBand.
                if (Better(GbeLeagueBands.BandOf(Long(r, 1)), GbeLeagueBands.BandOf(Long(r, 2))) is { } b)
                    clubBand[club] = b;
            }
        }
        var names = new Dictionary<long, string>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name FROM competitions;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) if (!r.IsDBNull(1)) names[Long(r, 0)!.Value] = r.GetString(1);
        }
        // Seasons start in month 7. A date in month 3 of year Y falls in season Y−1, and a date in
        // month 7 falls in season Y.
        int? gameSeason = gameDate is { } d2 ? d2.Month >= 7 ? d2.Year : d2.Year - 1 : null;
        // An empty match log returns null here and falls through to the aggregates. Without a game
        // date, log spells carry season 0.
        if (DuckBuild.TableExists(connection, "save_player_appearances")
            && FromLog(connection, gameSeason.GetValueOrDefault()) is { } spells)
            return new PermitLeagueHistory(clubBand, ownBand, parents, spells, true, true);
        // Aggregate fallback: a save without the match log. Reads the latest shipped season
        // of `player_league_seasons`; spells outside the 10-database window are dropped as
        // they are read.
        var aggregateSpells = new Dictionary<long, List<(long, LeagueSpell)>>();
        // Sentinel for no aggregate rows read. The stats query then takes every season above 0.
        int shipped = int.MinValue;
        if (hasPls)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText =
                "SELECT UniqueId, Season, ClubId, CompetitionId, Appearances, LeagueGames\n" +
                "  FROM player_league_seasons\n" +
                " WHERE Season = (SELECT MAX(Season) FROM player_league_seasons);";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Every row shares MAX(Season), so the last assignment is that season.
                shipped = (int)Long(r, 1)!.Value;
                Add(Long(r, 0)!.Value, shipped, Long(r, 2)!.Value, Long(r, 3)!.Value,
                    (int)Long(r, 4)!.Value, (int)Long(r, 5)!.Value);
            }
        }
        // Everything newer than the shipped season, from the group season-stat stints.
        if (hasStats)
        {
            using var cmd = connection.CreateCommand();
            // Season is the first four characters of the stats season, cast leniently. Games is
            // the per-(season, division) denominator: the 98th percentile of stint appearances, or
            // the max when there are fewer than 10 stints.
            cmd.CommandText =
                "WITH stint AS (\n" +
                "    SELECT s.PlayerUniqueId AS Uid,\n" +
                "           TRY_CAST(substr(s.Season, 1, 4) AS INTEGER) AS Season,\n" +
                "           s.ClubId AS ClubId,\n" +
                "           COALESCE(MAX(s.DivisionId), MAX(cs.DivisionId)) AS DivisionId,\n" +
                "           MAX(COALESCE(s.CountedAppearances, 0)) AS Apps\n" +
                "      FROM player_season_stats s\n" +
                "      LEFT JOIN club_state cs ON cs.ClubId = s.ClubId\n" +
                "     WHERE s.ScopeKey LIKE 'group%'\n" +
                "     GROUP BY s.PlayerUniqueId, s.Season, s.Stint, s.ClubId\n" +
                "),\n" +
                "games AS (\n" +
                "    SELECT Season, DivisionId,\n" +
                // Real divisions take the 98th percentile (controls the odd overcounted row);
                // a thin (season, division) slice takes the max, or a clause too small to
                // define the quantile would go unfixed and fabricate every star in it.
                "           CASE WHEN COUNT(*) < 10 THEN MAX(Apps) ELSE quantile_disc(Apps, 0.98) END AS Games\n" +
                "      FROM stint\n" +
                "     WHERE Apps > 0 AND DivisionId IS NOT NULL\n" +
                "     GROUP BY Season, DivisionId\n" +
                ")\n" +
                "SELECT st.Uid, st.Season, st.ClubId, st.DivisionId, st.Apps, g.Games\n" +
                "  FROM stint st\n" +
                "  JOIN games g ON g.Season = st.Season AND g.DivisionId = st.DivisionId\n" +
                " WHERE st.Apps > 0 AND st.Season > $shipped;";
            cmd.Parameters.Add(new DuckDBParameter("shipped", shipped == int.MinValue ? 0 : shipped));
            using var r = cmd.ExecuteReader();
            // Rows whose season failed to parse or that have no club are skipped.
            while (r.Read())
                if (Long(r, 1) is { } season && Long(r, 2) is { } club)
                    Add(Long(r, 0)!.Value, (int)season, club, Long(r, 3)!.Value,
                        (int)Long(r, 4)!.Value, (int)Long(r, 5)!.Value);
        }
        // Known is false only when neither source produced anything, which is the day-zero case.
        return new PermitLeagueHistory(clubBand, ownBand, parents, aggregateSpells,
            shipped != int.MinValue || aggregateSpells.Count > 0, false);

        void Add(long uid, int season, long club, long competition, int apps, int games)
        {
            // Also keeps the appearances/games division below from dividing by zero.
            if (apps <= 0 || games <= 0) return;
            if (gameSeason is { } g
                && (season < g - 1 || season > g)) return;  // the 10-database window
            int compBand = GbeLeagueBands.BandOf(competition)!.Value;
            // A team-2 row (`save_club_parents`) played in its own recorded division takes
            // its club's band — the better of its own and its parent's — when that is better
            // than the competition's.
            int band = compBand;
            // Applies only to clubs with a parent row, whose own recorded division is this
            // competition, and whose club band beats the competition's.
            if (parents.ContainsKey(club) && clubBand.TryGetValue(club, out var teamBand)
                && teamBand < band
                && division.GetValueOrDefault(club) == competition) band = teamBand;
            if (!aggregateSpells.TryGetValue(uid, out var list)) aggregateSpells[uid] = list = [];
            // Weight is capped at 1: 40 apps over 38 games gives 1.0, and 19 over 38 gives 0.5.
            list.Add((club, new LeagueSpell(band, compBand,
                Math.Min(1.0, apps / (double)games),
                names.GetValueOrDefault(competition), season, false)));
        }
    }

    /// Divisional spells from the match log: one row per club, season, band, kind.
    /// Only clubs where the player played count; each spell's weight is minutes played over
    /// minutes available. Null when the save carried no match log.
    static Dictionary<long, List<(long, LeagueSpell)>>? FromLog(DuckDBConnection connection, int season)
    {
        var rows = new List<(long Uid, long Club, int Band, int Kind, int Played,
            int MinutesAvailable, int MinutesPlayed, string? Name)>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText =
                "SELECT a.UniqueId, a.ClubId, a.Band, a.Kind, a.Played, a.MinutesAvailable, a.MinutesPlayed, c.Name\n" +
                "  FROM save_player_appearances a\n" +
                "  LEFT JOIN clubs c ON c.Id = a.ClubId;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add((Long(r, 0)!.Value, Long(r, 1)!.Value, (int)Long(r, 2)!.Value,
                    (int)Long(r, 3)!.Value, (int)Long(r, 4)!.Value, (int)Long(r, 5)!.Value,
                    (int)Long(r, 6)!.Value, r.IsDBNull(7) ? null : r.GetString(7)));
        }
        if (rows.Count == 0) return null;
        var spells = new Dictionary<long, List<(long, LeagueSpell)>>();
        // One group per player and club, across all bands and kinds.
        foreach (var club in rows.GroupBy(r => (r.Uid, r.Club)))
        {
            // Clubs where the player never played contribute no spell.
            if (!club.Any(r => r.Played > 0)) continue;
            // 0 when no played row falls in bands 1–6.
            var played = club.Where(r => r.Played > 0 && r.Band is >= 1 and <= 6)
                .Select(r => r.Band).DefaultIfEmpty(0)
                .Min(); // the level a move INTO the club crosses
            // The club name comes from a left join, so it can be null.
            string? name = club.First().Name;
            // Only kind-0 rows with available minutes count. For example, 1350 of 3420 minutes
            // gives about 0.39, with no cap.
            var own = club.Where(r => r.Kind == 0 && r.Band is >= 1 and <= 6 && r.MinutesAvailable > 0)
                .GroupBy(r => r.Band)
                .Select(g => new LeagueSpell(played, g.Key,
                    // The year's interval form of Σappearances/Σmatches: a part-season squad
                    // move never reads partial season as 0.1 of a season.
                    g.Sum(r => r.MinutesPlayed) / (double)g.Sum(r => r.MinutesAvailable),
                    name, season, true))
                .ToList();
            // With no usable kind-0 rows, a zero-weight placeholder keeps the club in the list, in
            // band 6 when played is 0.
            if (own.Count == 0) own.Add(new LeagueSpell(played,
                played == 0 ? 6 : played, 0.0, name, season, true));
            if (!spells.TryGetValue(club.Key.Uid, out var list)) spells[club.Key.Uid] = list = [];
            list.AddRange(own.Select(s => (club.Key.Club, s)));
        }
        return spells;
    }

    /// <summary>
    /// Normalises whatever integer type the column comes back as to long, and returns null for
    /// NULL.
    /// </summary>
    static long? Long(DbDataReader reader, int column)
        => reader.IsDBNull(column) ? null : Convert.ToInt64(reader.GetValue(column), CultureInfo.InvariantCulture);

    /// <summary>
    /// The lower band number wins, and if either side is null the other is used.
    /// </summary>
    static int? Better(int? a, int? b) => a is { } x ? b is { } y ? Math.Min(x, y) : x : b;
}
