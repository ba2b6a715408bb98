using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Staff;

/// <summary>
/// Projects a <see cref="StaffRow"/> into the groups of labelled attributes the staff
/// member's info view renders. Grouping is a presentation concern and lives here.
/// </summary>
public static class StaffInfo
{
    /// <summary>
    /// The numeric value of an attribute property, or null for a non-numeric property
    /// (a string, a boolean, or one the row does not carry at all). Both <c>int</c> and
    /// <c>double</c> values are accepted and returned as a double.
    /// </summary>
    public static double? Number(StaffRow row, string property) =>
        StaffColumns.Value(row, property) switch
        {
            double d => d,
            int i => i,
            _ => null,
        };

    /// <summary>
    /// Bands an attribute value into the same <see cref="AttributeBand"/> scale every
    /// level bar uses:
    /// <code>value &gt;= 15 ? Good : value &gt;= 11 ? High : value &gt;= 8 ? Mid : Low</code>
    /// With <c>inverted</c> a <i>low</i> score is the strong value:
    /// <code>value &gt;= 15 ? Low : value &gt;= 12 ? Mid : High</code>
    /// </summary>
    public static AttributeBand Band(double value, bool inverted = false)
    {
        // Worked bands: 15 and above is Good, 11 up to 15 is High, 8 up to 11 is Mid, and anything
        // lower is Low. So 10.9 reads Mid and 11 reads High.
        if (!inverted)
        {
            return value >= 15 ? AttributeBand.Good
                : value >= 11 ? AttributeBand.High
                : value >= 8 ? AttributeBand.Mid
                : AttributeBand.Low;
        }

        // The inverted scale has no Good band, and its High/Mid cut sits at 12 rather than 11. A
        // Controversy of 3 reads High, 13 reads Mid and 16 reads Low.
        return value >= 15 ? AttributeBand.Low
            : value >= 12 ? AttributeBand.Mid
            : AttributeBand.High;
    }

    /// <summary>
    /// Which attributes read <i>inverted</i> — a low score is the strong value, so a
    /// <see cref="Number"/> reading must be banded with <c>inverted: true</c>.
    /// <c>Controversy</c> is the only one. Keyed by attribute (property) name.
    /// </summary>
    public static bool IsInverted(string property) => property == nameof(StaffRow.Controversy);

    /// <summary>
    /// True when any style dimension carries a value above zero, i.e. the coach actually
    /// has a tactical identity to show.
    /// </summary>
    public static bool HasStyle(StaffRow row) =>
        Style.Items.Any(s => Number(row, s.Property) is > 0);

    /// <summary>
    /// The metadata sub-headline under a staff member's name: age, nationality, club,
    /// and job. A missing age, nationality or job is omitted rather than shown as a
    /// placeholder.
    /// </summary>
    /// <param name="row">The staff member the page is about — supplies the club, job and
    /// nationality.</param>
    /// <param name="shown">
    /// The row whose age to show. Absent, it falls back to <paramref name="row"/>'s.
    /// </param>
    public static string Subtitle(StaffRow row, StaffRow? shown = null)
    {
        // Only shown may be null; row is required because club, nation and job always come from
        // it.
        ArgumentNullException.ThrowIfNull(row);

        var parts = new List<string>();
        // The age comes from shown when it is given, otherwise from row. A null age adds no
        // segment.
        if ((shown ?? row).Age is { } age)
        {
            parts.Add($"{age}");
        }

        // An empty nation name is skipped like a null one, so no blank segment appears between the
        // separators.
        if (row.NationName is { Length: > 0 } nation)
        {
            parts.Add(nation);
        }

        // A staff member with no contract has no club — label the gap so the line
        // still names the person's situation.
        parts.Add(row.ClubName ?? "No contract");

        if (row.Job is { Length: > 0 } job)
        {
            parts.Add(job);
        }

        // The club segment is always added, so the result is never empty. For example, age 34 with
        // no nation, no club and no job gives "34 · No contract".
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The potential <i>range</i> as a "min-max" string, or null when the source save
    /// did not hold a range — the header then shows one figure rather than inventing a
    /// range.
    /// </summary>
    public static string? PaRange(StaffRow row) =>
        row.PotentialAbilityIsRange == 1 && row.PotentialAbilityMin is not null && row.PotentialAbilityMax is not null
            ? $"{row.PotentialAbilityMin}-{row.PotentialAbilityMax}"
            : null;

    /// <summary>
    /// The contract expiry when the source holds one; empty otherwise. A value shorter
    /// than a full date, or a 1900 placeholder date, reads as no expiry rather than
    /// rendering the placeholder.
    /// </summary>
    public static string ContractText(StaffRow row) =>
        row.ContractExpiryDate is { Length: >= 10 } expiry && !expiry.StartsWith("1900", StringComparison.Ordinal)
            ? expiry
            : string.Empty;

    /// <summary>
    /// The six strongest of this member's role proficiencies, each carrying its CA.
    /// </summary>
    /// <remarks>
    /// A role at <c>0</c> or without a value is dropped entirely.
    /// <para/>
    /// The role matching the member's actual <b>job</b> is then added on its own, even
    /// below the six cut-off, as long as it is rated at all.
    /// </remarks>
    /// <param name="row">The full staff member being described — supplies the job.</param>
    /// <param name="shown">
    /// The row whose role proficiencies to rank. Absent, it falls back to
    /// <paramref name="row"/>'s.
    /// </param>
    public static IReadOnlyList<(StaffRole Role, int Ca)> TopRoles(StaffRow row, StaffRow? shown = null)
    {
        // Only shown may be null; the job is always read from row.
        ArgumentNullException.ThrowIfNull(row);

        // Only boxed int values count here. `as int?` turns a double, a string or a missing value
        // into null, and the filter then drops it along with zero and negative scores. Scores are
        // read from shown when it is given, otherwise from row.
        var rated = StaffRoles.All
            .Select(r => (Role: r, Ca: StaffColumns.Value(shown ?? row, r.Column) as int?))
            .Where(x => x.Ca is > 0)
            .Select(x => (x.Role, Ca: x.Ca!.Value))
            // Highest CA first. The stable insertion order in StaffRoles.All breaks CA
            // ties, so the same save reads the same way each render.
            .OrderByDescending(x => x.Ca)
            .ToList();

        // With fewer than six rated roles, all of them are kept. The list can be empty.
        var top = rated.Take(6).ToList();

        // `row`, not the shown one: the job is the parent's.
        var job = StaffRoles.ForJob(row.JobCode)?.Key;
        // The job role is appended after the cut-off, so the result can hold seven entries. It is
        // only added when it is not already among the six.
        if (job is not null && top.All(x => x.Role.Key != job))
        {
            // Find on a list of value tuples returns the default tuple when nothing matches, and
            // that tuple's Role is null, hence the check below. A job role that is unrated or
            // scored zero never reaches rated, so it is never added.
            var coaching = rated.Find(x => x.Role.Key == job);
            if (coaching.Role is not null)
            {
                top.Add(coaching);
            }
        }

        return top;
    }

    // --------- The attribute groups. ---------
    //
    // Each group is a small literal list. Grouping is the information design: an
    // attribute block is never a flat list.

    private static StaffAttributeGroup Group(string title, params (string Property, string Label)[] items) =>
        Group(title, hidden: false, items);

    /// <summary>
    /// Items keep the order in which they are listed, and the hidden flag is carried onto the group
    /// unchanged.
    /// </summary>
    private static StaffAttributeGroup Group(string title, bool hidden, params (string Property, string Label)[] items) =>
        new(title, items.Select(i => new StaffAttribute(i.Property, i.Label)).ToList(), hidden);

    public static StaffAttributeGroup Coaching { get; } = Group(
        "Coaching",
        (nameof(StaffRow.CoachingAttacking), "Attacking"),
        (nameof(StaffRow.CoachingDefending), "Defending"),
        (nameof(StaffRow.CoachingFitness), "Fitness"),
        (nameof(StaffRow.CoachingGoalkeeping), "Goalkeeping"),
        (nameof(StaffRow.CoachingPossession), "Possession"),
        (nameof(StaffRow.CoachingTactical), "Tactical"),
        (nameof(StaffRow.CoachingTechnical), "Technical"),
        (nameof(StaffRow.CoachingSetPieces), "Set Pieces"),
        (nameof(StaffRow.WorkingWithYoungsters), "Working With Youngsters"));

    public static StaffAttributeGroup Mental { get; } = Group(
        "Mental",
        (nameof(StaffRow.Determination), "Determination"),
        (nameof(StaffRow.Authority), "Level of Discipline"),
        (nameof(StaffRow.PeopleManagement), "Man Management"),
        (nameof(StaffRow.Motivating), "Motivating"));

    public static StaffAttributeGroup Knowledge { get; } = Group(
        "Knowledge",
        (nameof(StaffRow.TacticalKnowledge), "Tactical Knowledge"),
        (nameof(StaffRow.JudgingPlayerAbility), "Judging Player Ability"),
        (nameof(StaffRow.JudgingPlayerPotential), "Judging Player Potential"),
        (nameof(StaffRow.JudgingPlayerData), "Judging Player Data"),
        (nameof(StaffRow.JudgingStaffAbility), "Judging Staff Ability"),
        (nameof(StaffRow.Negotiating), "Negotiating"));

    public static StaffAttributeGroup Medical { get; } = Group(
        "Medical",
        (nameof(StaffRow.Physiotherapy), "Physiotherapy"),
        (nameof(StaffRow.SportsScience), "Sports Science"));

    /// <summary>
    /// Controversy sits in this group and is the one attribute IsInverted reports, so its bar must
    /// be banded with inverted: true.
    /// </summary>
    public static StaffAttributeGroup Personality { get; } = Group(
        "Personality", hidden: true,
        (nameof(StaffRow.Adaptability), "Adaptability"),
        (nameof(StaffRow.Ambition), "Ambition"),
        (nameof(StaffRow.Controversy), "Controversy"),
        (nameof(StaffRow.Loyalty), "Loyalty"),
        (nameof(StaffRow.Pressure), "Pressure"),
        (nameof(StaffRow.Professionalism), "Professionalism"),
        (nameof(StaffRow.Sportsmanship), "Sportsmanship"),
        (nameof(StaffRow.Temperament), "Temperament"));

    public static StaffAttributeGroup Management { get; } = Group(
        "Management", hidden: true,
        (nameof(StaffRow.MindGames), "Mind Games"),
        (nameof(StaffRow.BuyingPlayers), "Buying Players"),
        (nameof(StaffRow.HardnessOfTraining), "Hardness of Training"),
        (nameof(StaffRow.SquadRotation), "Squad Rotation"),
        (nameof(StaffRow.Versatility), "Versatility"),
        (nameof(StaffRow.Eccentricity), "Eccentricity"));

    /// <summary>
    /// HasStyle scans this group, so any property added here also counts toward whether a coach has
    /// a style to show. Like Personality and Management, it is hidden and left out of Shown.
    /// </summary>
    public static StaffAttributeGroup Style { get; } = Group(
        "Tactical style", hidden: true,
        (nameof(StaffRow.StyleAttacking), "Attacking"),
        (nameof(StaffRow.StyleDepth), "Depth"),
        (nameof(StaffRow.StyleDirectness), "Directness"),
        (nameof(StaffRow.StyleFlexibility), "Flexibility"),
        (nameof(StaffRow.StyleLineOfEngagement), "Line of Engagement"),
        (nameof(StaffRow.StylePhysicality), "Physicality"),
        (nameof(StaffRow.StyleTempo), "Tempo"),
        (nameof(StaffRow.StyleWidth), "Width"));

    /// <summary>
    /// The openly shown attribute groups, in render order: coaching, mental, knowledge
    /// and medical.
    /// </summary>
    public static IReadOnlyList<StaffAttributeGroup> Shown { get; } = [Coaching, Mental, Knowledge, Medical];
}
