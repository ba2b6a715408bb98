/*
 * Condenses a HolidayWorldDto into one record for a season hub view: league position and its
 * movement, the last five results with their points, a row per competition entered, three squad
 * leader boards and the next fixture. From drives all of it. It first finds our league row, and
 * the team name on that row is what Result, Cup and Next use to tell whether we are home or away.
 * Without that row they all treat us as the home side. Scores are read only through Goals, so a
 * score that is not two integers around a dash is dropped from results and winner checks.
 */
using IxreVia.Contracts.Holiday;

namespace IxreVia.ViewModels.Hub;

/// <summary>
/// PositionText is empty when no league row of ours exists, which is what HasLeague tests. Movement
/// is places gained since the previous recorded position, so it is negative after a drop.
/// </summary>
public sealed record SeasonSummary(
    string PositionText,
    int Movement,
    IReadOnlyList<int> PositionHistory,
    int Teams,
    IReadOnlyList<SeasonResult> LastFive,
    string LastFivePoints,
    IReadOnlyList<SeasonCompetition> Competitions,
    IReadOnlyList<SeasonLeaderBoard> Leaders,
    string NextMatch)
{
    public bool HasLeague => PositionText.Length > 0;

    /// <summary>
    /// A zero movement shows nothing; a negative one is shown as a positive count under a down
    /// arrow.
    /// </summary>
    public string MovementText => Movement == 0 ? string.Empty : Movement > 0 ? $"▲ {Movement}" : $"▼ {-Movement}";

    // Builds the whole season picture from the world dto: the league table, your form out of the
    // fixture list, and the competitions you have entered, all in one snapshot.
    public static SeasonSummary From(HolidayWorldDto world)
    {
        ArgumentNullException.ThrowIfNull(world);

        // Only the first league flagged as ours is used; any further league is neither shown nor
        // listed among the cups.
        var league = world.Competitions.FirstOrDefault(c => c.IsMine && c.IsLeague);
        // The league may hold several tables, so every row is searched for ours.
        var row = league?.AllTables.SelectMany(t => t).FirstOrDefault(r => r.IsMine);
        string? myName = row?.Team;

        var history = league?.PositionHistory.Select(p => p.Position).ToList() ?? [];
        // The current position is appended unless the history already ends with it. History 4, 6
        // with a current 6 stays 4, 6 rather than gaining a duplicate that would zero the
        // movement.
        if (row is not null && (history.Count == 0 || history[^1] != row.Position))
        {
            history.Add(row.Position);
        }
        // Team count comes only from the table holding our row, not from all tables combined.
        int teams = league?.AllTables.FirstOrDefault(t => t.Any(r => r.IsMine))?.Count ?? 0;
        // The earlier position minus the latest gives places climbed: history 5, 3 yields 2 and "▲
        // 2".
        int move = history.Count >= 2 ? history[^2] - history[^1] : 0;

        // Takes the newest five played fixtures, then reverses them so the list runs oldest to
        // newest. Fixtures with unreadable scores become null in Result and are filtered out, so
        // fewer than five may remain.
        var results = world.Fixtures
            .Where(f => f.IsMine && f.IsPlayed)
            .OrderByDescending(f => f.Date).ThenByDescending(f => f.KickOffOrder)
            .Take(5).Reverse()
            .Select(f => Result(f, myName))
            .OfType<SeasonResult>()
            .ToList();
        // With W, D, W, L, W this is 10, and the text at the return reads "10 pts of 15". The
        // maximum counts only the results kept.
        int points = results.Sum(r => r.Letter switch { "W" => 3, "D" => 1, _ => 0 });

        var competitions = new List<SeasonCompetition>();
        // The league row always comes first, ahead of every cup.
        if (league is not null && row is not null)
        {
            competitions.Add(new SeasonCompetition(league.Name, Ordinal(row.Position),
                $"{row.Points} pts · {row.Played} played", CompetitionStanding.League));
        }
        // Cups are ordered by CupStanding rank, with the name as a culture-aware tie-break.
        foreach (var cup in world.Competitions
                     .Where(c => c.IsMine && !c.IsLeague)
                     .OrderBy(c => CupStanding(c.Name), Comparer<int>.Default)
                     .ThenBy(c => c.Name, StringComparer.CurrentCulture))
        {
            if (Cup(cup, myName) is { } entry)
            {
                competitions.Add(entry);
            }
        }

        return new SeasonSummary(
            row is null ? string.Empty : Ordinal(row.Position),
            move,
            history,
            teams,
            results,
            results.Count == 0 ? string.Empty : $"{points} pts of {results.Count * 3}",
            competitions,
            LeaderBoards(world),
            Next(world, myName));
    }

    public static bool? Winner(string score, string note)
    {
        // Extra time ranks above the main score, and a shootout above extra time: a Level scoreline
        // after 120 minutes still has a winner, and level after penalties cannot happen.
        string[] parts = (note ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A note of one word is ignored entirely. When the first word is not a readable score, or
        // is level, it falls through to the second word.
        if (parts.Length > 1 && Goals(parts[0]) is var shootout && shootout?.Home != shootout?.Away)
        {
            return shootout!.Value.Home > shootout.Value.Away;
        }
        // Returns true for a home win and false for an away win. Score "1-1" with note "4-3 1-1"
        // gives true from the first word.
        if (parts.Length > 1 && Goals(parts[1]) is var extra && extra?.Home != extra?.Away)
        {
            return extra!.Value.Home > extra.Value.Away;
        }
        // A level or unreadable main score returns null.
        return Goals(score) is { Home: var h, Away: var a } && h != a ? h > a : null;
    }

    public static string Ordinal(int n)
    {
        string suffix;
        int m = n % 100;
        // Checks 11, 12 and 13 on the last two digits first, so 112 gives "112th" while 21 gives
        // "21st".
        if (m is 11 or 12 or 13)
        {
            suffix = "th";
        }
        else
        {
            suffix = (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        }
        return n + suffix;
    }

    /// <summary>
    /// Lower ranks sort first in the competition list. A name matching none of the groups gets 4.
    /// </summary>
    public static int CupStanding(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Matching is a case-insensitive substring test, so "UEFA Europa League" matches "Europa
        // League".
        bool Any(params string[] words) => words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));

        // The super-cup group is tested before the others, so a name holding both "Shield" and
        // "Champions League" ranks 7.
        if (Any("Super Cup", "Supercup", "Supercopa", "Supercoppa", "Supercoupe", "Shield", "Trophée des Champions", "Community", "Recopa", "Club World"))
        {
            // "Club World" appears in the group above, so it lands here and ranks 3 rather than 7.
            return Any("Club World") ? 3 : 7;
        }
        if (Any("Champions League", "Libertadores", "Champions Cup")) return 0;
        if (Any("Europa League", "Sudamericana")) return 1;
        if (Any("Conference League")) return 2;
        if (Any("League Cup", "EFL Cup", "Carabao", "Coupe de la Ligue", "Copa de la Liga", "Taça da Liga", "Ligapokal", "Trophy", "Challenge Cup")) return 5;
        return 4;
    }

    private static SeasonResult? Result(HolidayFixtureDto fixture, string? myName)
    {
        if (Goals(fixture.Score) is not (var home, var away))
        {
            return null;
        }
        // Our goals and the opponent's are swapped when we are away, so a 1-2 away win is shown as
        // "at Foe 2-1" with "W".
        bool atHome = myName is null || string.Equals(fixture.Home, myName, StringComparison.Ordinal);
        (int mine, int theirs) = atHome ? (home, away) : (away, home);
        string foe = atHome ? fixture.Away : fixture.Home;
        string letter = mine > theirs ? "W" : mine < theirs ? "L" : "D";
        return new SeasonResult(letter, $"{fixture.Competition}: {(atHome ? "v" : "at")} {foe} {mine}-{theirs}");
    }

    private static SeasonCompetition? Cup(HolidayCompetitionDto cup, string? myName)
    {
        // Rounds are ordered newest first and paired with our tie in each. Rounds without one are
        // skipped, so the first pair left is our latest tie.
        var ties = cup.Rounds
            .OrderByDescending(r => r.Date)
            .Select(r => (Round: r, Tie: r.Ties.FirstOrDefault(t => t.IsMine)))
            .Where(x => x.Tie is not null);
        // A cup in which we have no tie in any round yields null and gets no row.
        if (ties.FirstOrDefault() is not ({ } round, { } tie))
        {
            return null;
        }
        bool atHome = myName is null || string.Equals(tie.Home, myName, StringComparison.Ordinal);
        string foe = atHome ? tie.Away : tie.Home;

        // Not played yet: the round's name is shown with the opponent, H or A, and the tie date.
        if (!tie.IsPlayed)
        {
            return new SeasonCompetition(cup.Name, round.Name, $"{foe} ({(atHome ? "H" : "A")}) · {tie.Date.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture)}", CompetitionStanding.Alive);
        }
        bool? won = Winner(tie.Score, tie.Note);
        // Winner answers true when the home side won. Comparing with atHome means we are through
        // when we were home and it says true, or away and it says false. A null winner matches
        // neither, so the tie shows as Out.
        return won == atHome
            ? new SeasonCompetition(cup.Name, "Through", $"Won the {round.Name.ToLowerInvariant()} against {foe}", CompetitionStanding.Through)
            : new SeasonCompetition(cup.Name, round.Name, $"Out · lost to {foe}", CompetitionStanding.Out);
    }

    // The next unplayed fixture that is ours, named from our side.
    private static string Next(HolidayWorldDto world, string? myName)
    {
        // Earliest by date, then by kick-off order within a day; an empty string if nothing of
        // ours is left unplayed.
        var fixture = world.Fixtures
            .Where(f => f.IsMine && !f.IsPlayed)
            .OrderBy(f => f.Date).ThenBy(f => f.KickOffOrder)
            .FirstOrDefault();
        if (fixture is null)
        {
            return string.Empty;
        }
        bool atHome = myName is null || string.Equals(fixture.Home, myName, StringComparison.Ordinal);
        string foe = atHome ? fixture.Away : fixture.Home;
        return $"{fixture.Date.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture)} · {fixture.Competition} · {foe} ({(atHome ? "H" : "A")})";
    }

    private static (int Home, int Away)? Goals(string score)
    {
        // Spaces are stripped first, so "2 - 1" reads as 2 and 1. Exactly two parts are needed, so
        // "3-2-1" or a lone number gives null.
        string[] parts = (score ?? string.Empty).Replace(" ", string.Empty).Split('-');
        return parts.Length == 2
            && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int home)
            && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int away)
            ? (home, away)
            : null;
    }

    // The squad's leaders, per player; loans aside. The qualifying line is a third of the most appearances
    // anyone made (never below three), so a partial season does not crown a two-game cameo at the top.
    private static IReadOnlyList<SeasonLeaderBoard> LeaderBoards(HolidayWorldDto world)
    {
        // Only the first non-loan squad counts; without one, every board comes out empty.
        var players = world.Squads.FirstOrDefault(s => !s.IsLoans)?.Players ?? [];
        int most = players.Select(p => p.Starts + p.Substitutes).DefaultIfEmpty(0).Max();
        // A top of 30 appearances sets the bar at 10; a top of 7 gives 2, which is raised to 3.
        // Only the rating board applies this bar.
        int qualified = Math.Max(3, most / 3);

        return
        [
            Board("Goals", 0, players.Select(p => (Short(p.Name), (double)p.Goals, p.Goals.ToString(System.Globalization.CultureInfo.CurrentCulture)))),
            Board("Assists", 1, players.Select(p => (Short(p.Name), (double)p.Assists, p.Assists.ToString(System.Globalization.CultureInfo.CurrentCulture)))),
            Board("Avg rating", 2, players
                .Where(p => p.RatingX100 is not null && p.Starts + p.Substitutes >= qualified)
                .Select(p => (Short(p.Name), p.RatingX100!.Value / 100.0, (p.RatingX100.Value / 100.0).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)))),
        ];
    }

    /// <summary>
    /// Rows at zero or below are dropped, and the top three by Sort are ranked from 1, the first
    /// marked as leader. The sort keeps input order for equal values, so ties follow squad order.
    /// </summary>
    internal static SeasonLeaderBoard Board(string title, int column, IEnumerable<(string Name, double Sort, string Label)> rows)
        => new(title, rows
            .Where(r => r.Sort > 0)
            .OrderByDescending(r => r.Sort)
            .Take(3)
            .Select((r, i) => new SeasonLeader(i + 1, r.Name, r.Label, i == 0))
            .ToList(), column);

    // Long names become an initial and the rest after the first space, so the rows can fit them.
    private static string Short(string name)
        => name.Length > 14 && name.IndexOf(' ', StringComparison.Ordinal) is > 0 and var i
            ? $"{name[0]}. {name[(i + 1)..]}"
            : name;
}
