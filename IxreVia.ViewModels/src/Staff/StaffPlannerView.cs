using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Staff;

/// <summary>
/// A staff planner role: the ranked list of holders, the role's league standing and the
/// shortlisted targets for it.
/// </summary>
public sealed class StaffPlannerRoleView
{
    /// <summary>The role being planned.</summary>
    public required StaffRole Role { get; init; }

    /// <summary>The club's holders of the role, best first.</summary>
    public required IReadOnlyList<StaffRow> Holders { get; init; }

    /// <summary>The current best fit — <see cref="Holders"/>'s first element, or null when there is none.</summary>
    public StaffRow? Best => Holders.Count > 0 ? Holders[0] : null;

    /// <summary>Where the club ranks for the role within the league; null when the club has no rank.</summary>
    public int? Rank { get; init; }

    /// <summary>The club count the rank is out of.</summary>
    public int RankedClubs { get; init; }

    /// <summary>The typical number of staff holding this role; null when unknown.</summary>
    public double? TypicalCount { get; init; }

    /// <summary>The most useful number of staff any one club needs for this role.</summary>
    public int? Limit { get; init; }

    /// <summary>The role's full league standing.</summary>
    public required IReadOnlyList<StaffLeagueRoleDto> League { get; init; }

    /// <summary>Every shortlisted target for the role, in ranked order; empty when nobody is marked.</summary>
    public required IReadOnlyList<StaffRow> Targets { get; init; }

    /// <summary>The first of <see cref="ActiveTargets"/>, or null when there is none.</summary>
    public StaffRow? TopTarget => ActiveTargets.Count > 0 ? ActiveTargets[0] : null;

    /// <summary>The remaining nominees of <see cref="Targets"/>, in ranked order.</summary>
    public IEnumerable<StaffRow> OtherTargets => Targets.Where(t => t.StaffId != TopTarget?.StaffId);

    /// <summary>
    /// <see cref="TopTarget"/>'s rank among every peer holding the role, and the number
    /// of peers; null when the nominee has no rank.
    /// </summary>
    public (int Rank, int Of)? TopTargetRank { get; init; }

    /// <summary>
    /// The shortlisted targets still in play for the role, in ranked order.
    /// </summary>
    public IReadOnlyList<StaffRow> ActiveTargets { get; init; } = Array.Empty<StaffRow>();

    /// <summary>How many staff would hold the role with every active target signed.</summary>
    public int CountAfterTargets => Holders.Count + ActiveTargets.Count(t => Holders.All(h => h.StaffId != t.StaffId));

    /// <summary>The league median of the peers' best role score; null when the league standing is empty.</summary>
    public double? LeagueMedianRoleCa =>
        League.Count > 0 ? Median(League.Select(l => (double)l.BestRoleCa).ToList()) : null;

    /// <summary>The median of <paramref name="values"/> — the ascending middle, or the mean of <paramref name="values"/>'s two middlemost values.</summary>
    internal static double Median(List<double> values)
    {
        // This sorts the passed list in place, so callers should pass a copy; LeagueMedianRoleCa
        // builds a fresh one with ToList. At least one value is required, because with an empty
        // list middle is 0 and the even branch would read index -1. That is why the caller checks
        // League.Count first.
        values.Sort();
        var middle = values.Count / 2;
        // Three values 4, 9, 7 sort to 4, 7, 9 and give 7. Four values 4, 7, 9, 10 give (7 + 9) /
        // 2 = 8.
        return values.Count % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2.0;
    }
    // ------------------------------------------------------------------
    // Display strings
    // ------------------------------------------------------------------

    /// <summary>"22nd of 31"; empty when the club has no rank.</summary>
    public string RankText =>
        Rank is not { } rank ? "" : $"{Ordinal(rank)} of {RankedClubs}";

    /// <summary>"6th of 18" — the nominee's position among every peer holding the role.</summary>
    public string TopTargetRankText =>
        TopTargetRank is not { } top ? "" : $"{Ordinal(top.Rank)} of {top.Of}";

    /// <summary>
    /// Which third of <paramref name="of"/> ranked staff <paramref name="rank"/> (1 =
    /// best) falls in: "top", "mid" or "low". Empty when there are no ranked staff.
    /// </summary>
    public static string Third(int rank, int of)
    {
        // A count of zero or less would otherwise be divided into.
        if (of <= 0)
        {
            return "";
        }

        // The boundaries are inclusive: rank 6 of 18 is exactly one third and reads "top", rank 7
        // (0.39) reads "mid", and rank 13 (0.72) reads "low". Rank is not range-checked, so 0
        // reads "top" and any rank past of reads "low".
        var share = (double)rank / of;
        return share <= 1.0 / 3 ? "top" : share <= 2.0 / 3 ? "mid" : "low";
    }

    /// <summary>"1st", "2nd", "3rd", "4th"… (11–13 take "th").</summary>
    public static string Ordinal(int n) =>
        n % 100 is >= 11 and <= 13 ? $"{n}th" : (n % 10) switch
        {
            1 => $"{n}st",
            2 => $"{n}nd",
            3 => $"{n}rd",
            _ => $"{n}th",
        };
}

/// <summary>
/// Every planner role in one department, each with its holders (possibly none).
/// </summary>
public sealed record StaffPlannerDepartmentView(
    StaffDepartment Department,
    IReadOnlyList<StaffPlannerRoleView> Roles);
