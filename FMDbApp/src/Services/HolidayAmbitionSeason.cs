/*
 * Builds the ambitions dashboard's season facts from Holiday Mode's view of the save. ReadAsync
 * loads that view through the shared HolidayModeService and returns null when no view is
 * available. From then goes through each competition flagged as the side's. A league gives a run
 * labelled by position and, for the first league only, the standing. A cup is passed to Cup, which
 * finds the latest-dated round where the side has a tie and labels the run as pending, undecided,
 * out, through or won.
 */
namespace FMDbApp.Services;

using IxreVia.ViewModels.Ambitions;
using FMDatabase.Save;
using System.Linq;

/// <summary>
/// The season facts for the ambitions dashboard, read from Holiday Mode's view of the save: the
/// side's league standing and its run in each of its cups.
/// </summary>
public sealed class HolidayAmbitionSeason(HolidayModeService holiday) : IAmbitionSeasonSource {
    private readonly HolidayModeService _holiday = holiday;

    public async Task<AmbitionSeasonFacts> ReadAsync(CancellationToken ct = default) {
        var view = (await _holiday.LoadAsync()).View;
        return view is null ? null : From(view);
    }

    internal static AmbitionSeasonFacts From(FMPlayerDb.Pages.HolidayView view) {
        var world = view.World;
        var runs = new List<CompetitionRun>();
        AmbitionLeague league = null;
        // The side's club name comes from its row in the first league table that has one, falling
        // back to view.Club; Cup matches tie home names against it.
        var mine = world.Competitions.Where(c => c.IsMine && c.IsLeague)
            .SelectMany(c => c.Tables).SelectMany(t => t).FirstOrDefault(r => r.IsMine)?.Club ?? view.Club;

        foreach (var competition in world.Competitions.Where(c => c.IsMine)) {
            if (competition.IsLeague) {
                var table = competition.Tables.FirstOrDefault(t => t.Any(r => r.IsMine));
                var mineRow = table?.FirstOrDefault(r => r.IsMine);
                if (mineRow is null) continue;
                var played = world.Fixtures.Count(f => f.IsMine && f.CompetitionId == competition.Id);
                var needed = Math.Max(played, mineRow.Played);
                // With no fixtures counted, needed equals the rows played, so the length is
                // estimated as a double round-robin: 20 teams gives 38 games.
                if (needed <= mineRow.Played && played == 0) needed = (table!.Count - 1) * 2;

                var position = FMDbApp.ViewModels.HubSeason.Ordinal(mineRow.Position);
                var current = mineRow.Played < needed;
                runs.Add(new CompetitionRun(competition.Id, competition.Name, current,
                    current ? position : $"Finished {position}"));
                // ??= keeps the standing of the first league only.
                league ??= new AmbitionLeague(competition.Name, view.Club, mineRow.Position, table!.Count, mineRow.Played, needed);
            } else {
                var run = Cup(competition, mine);
                if (run is not null) runs.Add(run);
            }
        }

        return new AmbitionSeasonFacts(view.GameDate, league, runs);
    }

    /// <summary>
    /// The side's run, read from the latest round in which it has a tie.
    /// </summary>
    private static CompetitionRun Cup(HolidayCompetition cup, string myName) {
        var spotted = cup.Rounds
            .OrderByDescending(r => r.Date)
            .Select(r => (Round: r, Tie: r.Ties.FirstOrDefault(t => t.IsMine)))
            .Where(x => x.Tie is not null)
            .FirstOrDefault();

        // When no round holds the side's tie, the default tuple leaves tie null.
        var (round, tie) = spotted;
        if (tie is null) return null;

        if (!tie.IsPlayed) return new CompetitionRun(cup.Id, cup.Name, true, round.Name);

        // a group-stage game or a first leg decides nothing yet
        if (round.Name.StartsWith("Group stage", StringComparison.Ordinal) || round.Name.EndsWith("(first leg)", StringComparison.Ordinal))
            return new CompetitionRun(cup.Id, cup.Name, true, round.Name);

        var iWon = string.Equals(tie.Home, myName, StringComparison.Ordinal);
        var result = FMDbApp.ViewModels.HubSeason.Winner(tie);
        // The side goes through only when Winner's non-null result equals whether it played at
        // home; a null result counts as out.
        var through = result is not null && result.Value == iWon;
        if (!through)
            return new CompetitionRun(cup.Id, cup.Name, false, $"Out · {round.Name}");
        return round.Name.StartsWith("Final", StringComparison.Ordinal)
            ? new CompetitionRun(cup.Id, cup.Name, false, "Won the final")
            : new CompetitionRun(cup.Id, cup.Name, true, $"Through · {round.Name}");
    }
}
