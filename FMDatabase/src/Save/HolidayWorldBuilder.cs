/*
 * Builds a holiday summary of a save's competitions. Build groups saved tables and fixtures by
 * competition and picks each one's current season with CurrentSeason. It then sorts each
 * competition into league or cup and prints its tables, fixtures, cup rounds, weekly standings and
 * the club's positions. WeeklyTables replays results through GameWeeks, Standings and Add, and
 * shifts each team by the gap between its saved and replayed points. PreviousSeasonCups then
 * collects the club's cups from the season before. The class keeps no state beyond its two
 * constants.
 */
using System.Linq;

namespace FMDatabase.Save;

public static class HolidayWorldBuilder
{
    /// <summary>
    /// Subtracted from the latest league start to get the cutoff below which a cup's fixtures count
    /// as an earlier season.
    /// </summary>
    private const int CupLeadDays = 60;
    /// <summary>
    /// Dates within this many days either side of a matchday's middle date set its span, so a
    /// middle date on day 10 keeps days 7 to 13.
    /// </summary>
    private const int GameWeekHalfSpanDays = 3;

    public static HolidayWorld Build(SaveCompetitions save, Func<uint, string> teamName,
        Func<uint, (string Name, int Tier)?> competition, uint myTeam)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(teamName);
        ArgumentNullException.ThrowIfNull(competition);

        var tablesByCompetition = save.Tables.ToLookup(t => t.CompetitionId);
        // Stages with no competition mapping are dropped first, since the lookup's indexer would
        // throw on them.
        var fixturesByCompetition = save.Fixtures
            .Where(f => save.CompetitionByStage.ContainsKey(f.Stage))
            .ToLookup(f => save.CompetitionByStage[f.Stage]);

        var competitions = new List<HolidayCompetition>();
        var fixtures = new List<HolidayFixture>();

        // Ids come from tables and fixtures together, so a competition with only one of them still
        // appears; ids the competition lookup returns null for are dropped.
        var leagues = tablesByCompetition.Select(g => g.Key)
            .Union(fixturesByCompetition.Select(g => g.Key))
            .Select(id => (Id: id, Info: competition(id)))
            .Where(x => x.Info is not null)
            .Select(x =>
            {
                var competitionTables = tablesByCompetition[x.Id].ToArray();
                var current = CurrentSeason(fixturesByCompetition[x.Id].ToArray(), competitionTables);
                // League test: some table has at least 8 rows and at least half the current
                // fixtures carry round index 255. For example, 10 fixtures with 5 such is 10 >=
                // 10, a league.
                var league = competitionTables.Any(t => t.Rows.Count >= 8)
                             && current.Count(f => f.RoundIndex == 255) * 2 >= current.Length;
                return (x.Id, Info: x.Info!.Value, Tables: competitionTables, Fixtures: current, IsLeague: league);
            })
            .ToArray();

        // Only leagues with the club in a table set the start; with none it is null and no cup is
        // cleared.
        var seasonStart = SeasonStart(leagues
            .Where(c => c.IsLeague && c.Tables.Any(t => t.Rows.Any(r => r.Team == myTeam)))
            .Select(c => c.Fixtures));

        foreach (var (id, info, tables, played, isLeague) in leagues)
        {
            var shown = tables;
            var read = played;
            // A cup whose latest fixture falls before the cutoff is kept as an entry but emptied,
            // so old results do not show as this season's.
            if (!isLeague && seasonStart is { } start && read.Length > 0 && read.Max(f => f.Date) < start)
            {
                shown = [];
                read = [];
            }
            // Worked out after the clearing, so an emptied cup is not marked as the club's.
            var mine = shown.Any(t => t.Rows.Any(r => r.Team == myTeam))
                       || read.Any(f => f.Home == myTeam || f.Away == myTeam);

            // Each saved fixture stays paired with its printed form because BuildRounds needs the
            // saved stage and leg fields alongside the display fields.
            var reads = read.Select(f => (f, Print(f, id, info.Name, isLeague, teamName, myTeam))).ToArray();
            fixtures.AddRange(reads.Select(n => n.Item2));

            // The club's table comes first, then the widest; positions below read only that first
            // table.
            var standings = shown
                .OrderByDescending(t => t.Rows.Any(r => r.Team == myTeam))
                .ThenByDescending(t => t.Rows.Count)
                .ToArray();

            IReadOnlyList<HolidayTableRow>[] table = standings
                .Select(t => (IReadOnlyList<HolidayTableRow>)t.Rows.Select(r => Print(r, teamName, myTeam)).ToArray())
                .ToArray();
            // Cups get rounds and leagues get weekly tables, never both.
            IReadOnlyList<HolidayRound> rounds = isLeague ? [] : BuildRounds(reads);
            IReadOnlyList<HolidayWeekTable> weeks = isLeague
                ? WeeklyTables(standings, read, teamName, myTeam)
                : [];
            // WeeklyTables keeps the table order, so each week's first table holds the same teams
            // as standings[0] and the club's row is there to find.
            HolidayPosition[] positions = mine && standings.Length > 0 &&
                                          standings[0].Rows.Any(r => r.Team == myTeam)
                ? [.. weeks.Select(w => new HolidayPosition(w.Last, w.Tables[0].First(r => r.IsMine).Position))]
                : [];
            // The last week equals the final table already in table, so history leaves it out.
            HolidayWeekTable[] history = weeks.Count > 0 ? [.. weeks.Take(weeks.Count - 1)] : [];

            competitions.Add(new HolidayCompetition(id, info.Name, info.Tier, isLeague, mine,
                table, rounds, positions, history));
        }

        // Club's competitions first, leagues before cups, then tier ascending with tier 0 last,
        // then name.
        var ordered = competitions.OrderByDescending(c => c.IsMine)
            .ThenByDescending(c => c.IsLeague)
            .ThenBy(c => c.Tier == 0 ? int.MaxValue : c.Tier)
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .ToArray();

        var (season, previousCups) = PreviousSeasonCups(save,
            leagues.Select(c => (c.Id, c.Info, c.IsLeague, c.Fixtures)), competition, teamName, myTeam);
        return new HolidayWorld(ordered, fixtures, previousCups, season);
    }

    /// <summary>
    /// The cups the club played in during the season before the one in play, each with its rounds.
    /// </summary>
    private static (int? Season, IReadOnlyList<HolidayCompetition> Competitions) PreviousSeasonCups(
        SaveCompetitions save, IEnumerable<(uint Id, (string Name, int Tier) Info, bool IsLeague, SaveFixture[] Fixtures)> read,
        Func<uint, (string Name, int Tier)?> competition, Func<uint, string> teamName, uint myTeam)
    {
        var played = read.ToArray();
        // Only leagues where the club has a fixture in the current season decide which season came
        // before.
        var mine = played.Where(c => c.IsLeague && c.Fixtures.Any(f => f.Home == myTeam || f.Away == myTeam)).ToArray();
        if (mine.Length == 0)
            return (null, []);

        // The highest season number among those fixtures, less one: a maximum of 5 gives season 4.
        var season = mine.SelectMany(c => c.Fixtures).Max(f => f.Season) - 1;
        var leagues = played.Where(c => c.IsLeague).Select(c => c.Id).ToHashSet();
        var fixtures = save.Fixtures.Where(f => f.Season == season).ToArray();
        // Stages the club played in last season; if there are none, the season is returned with no
        // cups.
        var stages = fixtures.Where(f => f.Home == myTeam || f.Away == myTeam).Select(f => f.Stage).ToHashSet();
        if (stages.Count == 0)
            return (season, []);

        var byStage = fixtures.GroupBy(f => f.Stage).ToDictionary(g => g.Key, g => g.ToArray());
        // The teams of each stage, used below to match unmapped stages to cups by shared teams.
        var teams = byStage.ToDictionary(kv => kv.Key, kv => kv.Value
            .SelectMany(f => new[] { f.Home, f.Away }).ToHashSet());

        // Mapped stages are sorted into cups (non-league competitions) and league stages; the
        // club's stages mapped to neither remain unknown.
        var cupOf = byStage.Keys
            .Where(stage => save.CompetitionByStage.TryGetValue(stage, out var c) && !leagues.Contains(c))
            .ToDictionary(stage => stage, stage => save.CompetitionByStage[stage]);
        var leagueStages = byStage.Keys
            .Where(stage => save.CompetitionByStage.TryGetValue(stage, out var c) && leagues.Contains(c)).ToHashSet();
        var unknown = stages.Where(stage => !cupOf.ContainsKey(stage) && !leagueStages.Contains(stage)).ToHashSet();

        var progressed = true;

        // Repeats passes until one assigns nothing, so a stage placed in a cup can in turn place
        // later stages that share teams only with it.
        while (progressed && unknown.Count > 0)
        {
            progressed = false;
            foreach (var stage in unknown.ToArray())
            {
                // For each cup, the largest team overlap of any of its stages with this stage; the
                // cup with the highest overlap wins, the earlier one on a tie.
                var seeded = cupOf.GroupBy(kv => kv.Value, kv => teams[kv.Key].Count(teams[stage].Contains))
                    .Select(g => (Cup: g.Key, Held: g.Max()))
                    .Where(x => x.Held > 0)
                    .OrderByDescending(x => x.Held)
                    .FirstOrDefault();
                // No team shared with any cup yet, so the stage waits for a later pass or stays
                // unplaced.
                if (seeded.Held == 0)
                    continue;
                cupOf[stage] = seeded.Cup;
                unknown.Remove(stage);
                progressed = true;
            }
        }

        var cups = new List<HolidayCompetition>();
        // Only the club's stages are grouped by cup; cups the competition lookup cannot name are
        // skipped.
        foreach (var cup in stages.Where(cupOf.ContainsKey).GroupBy(stage => cupOf[stage]))
        {
            var info = competition(cup.Key);
            if (info is null)
                continue;
            // Every fixture of those stages is printed, not only the club's, so each round shows
            // all its ties.
            var reads = cup.SelectMany(stage => byStage[stage])
                .Select(f => (f, Print(f, cup.Key, info.Value.Name, false, teamName, myTeam))).ToArray();
            cups.Add(new HolidayCompetition(cup.Key, info.Value.Name, info.Value.Tier, false, true, [], BuildRounds(reads),
                [], []));
        }

        return (season, cups);
    }

    /// <summary>
    /// The earliest date a fixture of the season in play can fall on: the latest start among the given
    /// leagues, brought forward by the lead cups take on them.
    /// </summary>
    private static DateOnly? SeasonStart(IEnumerable<SaveFixture[]> leagues)
    {
        // Leagues with no fixtures are skipped; if the latest first fixture is on day 100, the
        // result is day 40.
        var firsts = leagues.Where(f => f.Length > 0).Select(f => f.Min(x => x.Date)).ToArray();
        return firsts.Length == 0 ? null : firsts.Max().AddDays(-CupLeadDays);
    }

    /// <summary>
    /// The season a competition's table is on, with the fixtures filed against it. The latest season is
    /// usually it, because the game is played into it. When the table's games do not match the latest
    /// season's results, the newest season whose results do is taken instead.
    /// </summary>
    private static SaveFixture[] CurrentSeason(SaveFixture[] fixtures, SaveCompetitionTable[] tables)
    {
        if (fixtures.Length == 0)
            return fixtures;

        // Newest first, so the first season that matches below is the newest one.
        var seasons = fixtures.Select(f => f.Season).Distinct().OrderDescending().ToArray();
        var season = seasons[0];

        // The widest table sets the pace.
        var table = tables.MaxBy(t => t.Rows.Count);
        if (table is not null)
        {
            // Each game is counted in both teams' Played, so halving gives games played: 20 teams
            // on 10 games each is 200 / 2 = 100.
            var played = table.Rows.Sum(r => r.Played) / 2;
            foreach (var candidate in seasons)
            {
                // A season matches when exactly that many of its fixtures have a result; if none
                // does, the newest season stands.
                if (fixtures.Count(f => f.Season == candidate && f.Result is not null) == played)
                {
                    season = candidate;
                    break;
                }
            }
        }

        return [.. fixtures.Where(f => f.Season == season)];
    }

    private static HolidayTableRow Print(SaveTableRow r, Func<uint, string> teamName, uint myTeam)
        => new(r.Position, r.Team, teamName(r.Team), r.Played, r.Won, r.Drawn, r.Lost, r.GoalsFor,
            r.GoalsAgainst, r.Points, r.Team == myTeam);

    /// <summary>
    /// The score shows the final result, else the kick-off as hours and minutes (930 gives 15:30),
    /// else "v". League fixtures are keyed by stage and matchday, cup fixtures by stage, round and
    /// leg. Only league fixtures get a matchday number, one-based.
    /// </summary>
    private static HolidayFixture Print(SaveFixture f, uint competitionId, string competition, bool isLeague,
        Func<uint, string> teamName, uint myTeam)
        => new(f.Date, competitionId, competition, teamName(f.Home), teamName(f.Away),
            f.Result is not null ? $"{f.Result.FinalHome} - {f.Result.FinalAway}"
                : f.KickOffMinutes is { } k ? $"{k / 60:00}:{k % 60:00}" : "v",
            Note(f.Result), f.Result is not null, f.Home == myTeam || f.Away == myTeam, isLeague,
            f.KickOffMinutes ?? 0,
            f.RoundIndex == 255 ? $"{f.Stage}:{f.Matchday}" : $"{f.Stage}:cup:{f.RoundIndex}{(f.IsSecondLeg ? ":2" : "")}",
            f.RoundIndex == 255 ? f.Matchday + 1 : 0);

    /// <summary>How a cup tie was settled, joining the penalty shootout onto the shown score.</summary>
    private static string Note(SaveFixtureResult? result)
    {
        if (result is null)
            return "";
        // Penalties win over an aggregate, which wins over extra time; a plain result gets no
        // note.
        if (result.HomePenalties is { } ph && result.AwayPenalties is { } pa)
            return $"{ph}-{pa} on penalties";
        if (result.HomeAggregate is { } ah && result.AwayAggregate is { } aa)
            return $"aggregate {ah}-{aa}";
        return result.HomeAfterExtraTime is not null ? "after extra time" : "";
    }

    /// <summary>
    /// Rounds newest first, each labelled Final, Semi-finals and so on by the number of its ties.
    /// </summary>
    private static IReadOnlyList<HolidayRound> BuildRounds(
        (SaveFixture Save, HolidayFixture World)[] fixtures)
    {
        // Stored as (away, home), so a first leg's (home, away) pair finds its return leg, where
        // the sides are swapped.
        var secondLegs = fixtures.Where(f => f.Save.IsSecondLeg)
            .Select(f => (f.Save.Away, f.Save.Home))
            .ToHashSet();

        // One round per stage, dated by its earliest fixture and listed newest first.
        return [.. fixtures
            .GroupBy(f => f.Save.Stage)
            .Select(stage =>
            {
                var ordered = stage.OrderBy(f => f.World.Date).ThenBy(f => f.World.KickOffOrder).ToArray();
                var first = ordered[0].Save;
                // A round is a second leg if its earliest fixture is one, and a first leg if any
                // of its ties has a return leg.
                var legs = first.IsSecondLeg ? " (second leg)"
                    : ordered.Any(t => secondLegs.Contains((t.Save.Home, t.Save.Away))) ? " (first leg)" : "";
                return new HolidayRound(RoundName(first.RoundIndex, ordered.Length) + legs,
                    ordered[0].World.Date, [.. ordered.Select(t => t.World)]);
            })
            .OrderByDescending(r => r.Date)];
    }

    /// <summary>
    /// Index 255 is a group stage. Otherwise the name comes from the tie count: other powers of two
    /// give "Round of" double, so 8 gives Round of 16; 6 ties at index 2 give Round 3.
    /// </summary>
    private static string RoundName(int roundIndex, int ties) => roundIndex == 255 ? "Group stage" : ties switch
    {
        1 => "Final",
        2 => "Semi-finals",
        4 => "Quarter-finals",
        _ when (ties & (ties - 1)) == 0 => $"Round of {ties * 2}",
        _ => $"Round {roundIndex + 1}",
    };

    /// <summary>
    /// Running totals for one team, filled by Add.
    /// </summary>
    private sealed class Tally
    {
        public int Points, Won, Drawn, Lost, For, Against;
    }

    /// <summary>
    /// The standings after each game week, from kick-off to the last. Every matchday is played the
    /// same week in every group of the competition, so the play is cut at a week's end rather than
    /// where one group stopped. The last of them is the final table itself.
    /// </summary>
    private static IReadOnlyList<HolidayWeekTable> WeeklyTables(SaveCompetitionTable[] tables,
        SaveFixture[] fixtures, Func<uint, string> teamName, uint myTeam)
    {
        if (tables.Length == 0)
            return [];

        // Only league-format fixtures with results are replayed.
        var played = fixtures.Where(f => f.Result is not null && f.RoundIndex == 255).ToArray();
        var groups = tables
            .Select(t =>
            {
                var teams = t.Rows.Select(r => r.Team).ToHashSet();
                // A fixture counts for a table only when both sides belong to it, so games between
                // groups are left out.
                var group = played.Where(f => teams.Contains(f.Home) && teams.Contains(f.Away)).ToArray();
                // The game as saved, walked back from: whatever the saved points differ from the results
                // by is carried into every week.
                var final = Standings(teams, group);
                // Saved points minus replayed points, added to every week: saved 40 against
                // replayed 43 gives -3.
                return (teams, Played: group, Correction: t.Rows.ToDictionary(r => r.Team, r => r.Points - final[r.Team].Points));
            })
            .ToArray();

        // One ordering over all groups, so week N means the same matchday in each group.
        var order = GameWeeks(groups.SelectMany(g => g.Played));
        var orderIndex = order.Select((w, i) => (w.Key, i)).ToDictionary(x => x.Key, x => x.i);

        var weekly = new List<HolidayWeekTable>(order.Count);
        for (var week = 0; week < order.Count; week++)
        {
            var standings = groups
                .Select(g => (IReadOnlyList<HolidayTableRow>)Standings(g.teams,
                        g.Played.Where(f => orderIndex[(f.Stage, f.Matchday)] <= week))
                    .OrderByDescending(x => x.Value.Points + g.Correction[x.Key])
                    .ThenByDescending(x => x.Value.For - x.Value.Against)
                    .ThenByDescending(x => x.Value.For)
                    .ThenBy(x => teamName(x.Key), StringComparer.CurrentCulture)
                    .Select((x, i) => new HolidayTableRow(i + 1, x.Key, teamName(x.Key),
                        x.Value.Won + x.Value.Drawn + x.Value.Lost,
                        x.Value.Won, x.Value.Drawn, x.Value.Lost, x.Value.For, x.Value.Against,
                        x.Value.Points + g.Correction[x.Key], x.Key == myTeam))
                    .ToArray())
                .ToArray();

            var (key, first, last) = order[week];
            // Labelled by the week's matchday, one-based, with its date span from GameWeeks.
            weekly.Add(new HolidayWeekTable(key.Matchday + 1, first, last, standings));
        }

        return weekly;
    }

    /// <summary>
    /// The league's match days in the order they were played. Each spans the dates of its fixtures
    /// that fall within a few days of its middle one, so a match moved far from the rest does not
    /// stretch it; stages are taken in the order they began.
    /// </summary>
    public static IReadOnlyList<((uint Stage, int Matchday) Key, DateOnly First, DateOnly Last)> GameWeeks(
        IEnumerable<SaveFixture> played)
    {
        ArgumentNullException.ThrowIfNull(played);
        var days = played.GroupBy(f => (f.Stage, f.Matchday)).Select(g =>
        {
            var dates = g.Select(f => f.Date).Order().ToArray();
            // The lower middle for an even count: with 4 dates it takes the second.
            var middle = dates[(dates.Length - 1) / 2];
            // The middle date itself is always kept, so the span is never empty; dates on days 5,
            // 6 and 20 give a span of 5 to 6.
            var week = dates.Where(d => Math.Abs(d.DayNumber - middle.DayNumber) <= GameWeekHalfSpanDays).ToArray();
            return (g.Key, First: week[0], Last: week[^1]);
        }).ToArray();

        var stageStarts = days.GroupBy(w => w.Key.Stage).ToDictionary(g => g.Key, g => g.Min(w => w.First));

        // Stages in order of their first date, then by stage id, then by matchday.
        return [.. days.OrderBy(w => stageStarts[w.Key.Stage]).ThenBy(w => w.Key.Stage).ThenBy(w => w.Key.Matchday)];
    }

    /// <summary>
    /// The Sunday that closes the week a date falls in.
    /// </summary>
    public static DateOnly WeekEnding(DateOnly date) => date.AddDays(((7 - (int)date.DayOfWeek) % 7));

    /// <summary>
    /// Every team starts at zero, so one without games still gets a row. Callers pass only fixtures
    /// with results whose teams are both in the set, as the lookups here need.
    /// </summary>
    private static Dictionary<uint, Tally> Standings(HashSet<uint> teams, IEnumerable<SaveFixture> played)
    {
        var tally = teams.ToDictionary(t => t, _ => new Tally());
        foreach (var f in played)
        {
            var home = f.Result!.HomeGoals;
            var away = f.Result.AwayGoals;
            Add(tally[f.Home], home, away);
            Add(tally[f.Away], away, home);
        }

        return tally;
    }

    /// <summary>
    /// Three points for a win, one for a draw, none for a loss.
    /// </summary>
    private static void Add(Tally tally, int scored, int conceded)
    {
        tally.For += scored;
        tally.Against += conceded;
        if (scored > conceded)
        {
            tally.Points += 3;
            tally.Won++;
        }
        else if (scored == conceded)
        {
            tally.Points++;
            tally.Drawn++;
        }
        else
        {
            tally.Lost++;
        }
    }
}
