using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Contracts.SeasonReview;

public sealed record StartingAbilityLine(long UniqueId, int CurrentAbility, DateOnly FirstSeen);

public sealed record SeasonLeagueHistory(
        long CompetitionId,
        string Name,
        IReadOnlyList<SeasonTableRowDto> Table);

public sealed record SeasonPositionLine(
        long UniqueId,
        string Season,
        int Slot,
        int Games);

/// <summary>
/// The finished season, read after it has already rolled over, with the filed
/// record folded over the live read where the filed one is better informed.
/// </summary>
public static class SeasonRollover
{
    /// <summary>A table whose rows all show no games played is a reset shell.</summary>
    public static bool IsReset(IReadOnlyList<SeasonTableRowDto> table) =>
        table.Count > 0 && table.All(r => r.Played == 0);

    /// <summary>
    /// A season runs from 1 July of startYear up to, but not including, 1 July of the next year, so
    /// 30 June still counts.
    /// </summary>
    public static bool InSeason(DateOnly date, int startYear) =>
        date >= new DateOnly(startYear, 7, 1) && date < new DateOnly(startYear + 1, 7, 1);

    /// <summary>
    /// Gives a competition its finished season back, where the filed record is a
    /// newer season's reset shell. A reset league loses its table; the knockouts keep
    /// only the ties whose date falls in the season the record is filed under.
    /// </summary>
    public static SeasonCompetitionDto Repair(SeasonCompetitionDto competition, int startYear)
    {
        if (competition.IsLeague)
        {
            if (!IsReset(competition.Table))
                return competition;
            // A shell's position is dropped; only a won league gets a place, which is 1.
            return competition with
            {
                Position = competition.IsWon ? 1 : null,
                Table = Array.Empty<SeasonTableRowDto>(),
            };
        }

        // Ties dated outside the season are dropped; if none are, the record comes back unchanged.
        var kept = competition.Ties.Where(t => InSeason(t.Date, startYear)).ToList();
        if (kept.Count == competition.Ties.Count)
            return competition;

        // Round comes from the last kept tie in list order; with none kept, a won cup is given the
        // final.
        return competition with
        {
            Ties = kept,
            Round = kept.Count > 0 ? kept[^1].Round : competition.IsWon ? "Final" : null,
        };
    }

    /// <summary>
    /// The live read, with the filed record folded over it where filing is better
    /// informed. A competition the read has is kept in place, so the read's order
    /// survives the merge; filed knockouts the read lacks are appended.
    /// </summary>
    public static IReadOnlyList<SeasonCompetitionDto> Merge(
        IReadOnlyList<SeasonCompetitionDto> read,
        IReadOnlyList<SeasonCompetitionDto> filed,
        int startYear)
    {
        // A null filed list counts as empty; duplicate competition ids make ToDictionary throw.
        var filedBy = (filed ?? Array.Empty<SeasonCompetitionDto>())
            .Select(c => Repair(c, startYear))
            .ToDictionary(c => c.CompetitionId);

        var result = new List<SeasonCompetitionDto>();
        foreach (var competition in read)
        {
            filedBy.TryGetValue(competition.CompetitionId, out var got);
            // The read's WonOn wins; the filed one is used only when the read has none.
            result.Add(
                got is not null && Better(got, competition)
                    ? got with { WonOn = competition.WonOn ?? got.WonOn }
                    : competition);
        }

        // Filed leagues and filed knockouts with no ties are never appended.
        result.AddRange(filedBy.Values.Where(c =>
            !c.IsLeague && c.Ties.Count > 0 &&
            read.All(r => r.CompetitionId != c.CompetitionId)));
        return result;
    }

    /// <summary>A filed record replaces a read one only where it is better informed:
    /// further into a knockout, or with a league table where the read's is
    /// empty. Equal records keep the read's.</summary>
    static bool Better(SeasonCompetitionDto before, SeasonCompetitionDto now) => now.IsLeague
        ? now.Table.Count == 0 && before.Table.Count > 0
        : before.Ties.Count > now.Ties.Count;

    /// <summary>
    /// Where the league's table is empty, the totals' points and goals are taken
    /// from the filed totals when those carry positive points, and cleared otherwise.
    /// </summary>
    public static SeasonTotalsDto Totals(
        SeasonTotalsDto totals,
        SeasonTotalsDto? filed,
        IReadOnlyList<SeasonCompetitionDto> competitions)
    {
        var table = competitions.FirstOrDefault(c => c.IsLeague);
        // Totals pass through unchanged unless a league exists and its table is empty.
        if (table?.Table is not { Count: 0 })
            return totals;
        // Filed totals with null or zero points clear the points and both goal counts.
        var fromFile = filed is { Points: > 0 } ? filed : null;
        return totals with
        {
            Points = fromFile?.Points,
            GoalsFor = fromFile?.GoalsFor,
            GoalsAgainst = fromFile?.GoalsAgainst,
        };
    }
}
