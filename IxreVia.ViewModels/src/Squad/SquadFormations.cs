/*
 * Builds a fixed catalogue of eleven-player shapes and the text for confirming a quickset of one.
 * Each shape is written as lines of slots. Build places each line across the pitch using the lane
 * table for that line's size, checks that the total is eleven, and derives a dashless key and a
 * defender count from the second line. The finished catalogue feeds a lookup by key and a grouping
 * by back-line size. The confirm title and message look up the chosen key and describe the chosen
 * phases.
 */
namespace IxreVia.ViewModels.Squad;

public sealed record SquadQuicksetChoice(
    string FormationKey,
    bool InPossession,
    bool OutOfPossession)
{
    /// <summary>
    /// True only when both phase flags are false, the case PhaseSummary words as neither phase.
    /// </summary>
    public bool IsEmpty => !InPossession && !OutOfPossession;
}

/// <summary>
///     The shapes a manager can set the pitch in with one call - formation, roles, duties and
///     positions cut together - instead of setting the phases apart.
/// </summary>
public static class SquadFormations
{
    /// <summary>
    /// Depth of each line of slots, rising from keeper to forward; every slot in a line takes its
    /// line's depth, so both holders in 4-2-3-1 sit at 50.
    /// </summary>
    internal const double KeeperDepth = 15;
    internal const double DefenceDepth = 38;
    internal const double HoldingDepth = 50;
    internal const double MidfieldDepth = 61;
    internal const double AttackingDepth = 73;
    internal const double ForwardDepth = 85;

    private const string Gk = "Goalkeeper";
    private const string Cb = "CentralDefender";
    private const string Fb = "FullBack";
    private const string Wb = "WingBack";
    private const string Dm = "DefensiveMidfielder";
    private const string Cm = "CentralMidfielder";
    private const string Am = "AttackingMidfielder";
    private const string Wg = "Winger";
    private const string St = "Striker";

    /// <summary>
    /// Indexed by how many slots a line holds: entry n gives n across-pitch positions, matched to
    /// slots in the order they are listed. A back four thus gets LB 14, LCB 38, RCB 62 and RB 86.
    /// </summary>
    private static readonly double[][] Lanes =
    [
        [],
        [50],
        [32, 68],
        [26, 50, 74],
        [14, 38, 62, 86],
        [12, 31, 50, 69, 88]
    ];

    /// <summary>
    /// These lines are declared above All because static fields initialize in text order, and Build
    /// would otherwise read them as null.
    /// </summary>
    private static readonly Line Keeper = At(KeeperDepth, ("GK", Gk));
    private static readonly Line BackThree = At(DefenceDepth, ("LCB", Cb), ("CB", Cb), ("RCB", Cb));
    private static readonly Line BackFour = At(DefenceDepth, ("LB", Fb), ("LCB", Cb), ("RCB", Cb), ("RB", Fb));
    private static readonly Line BackFive = At(DefenceDepth, ("LWB", Wb), ("LCB", Cb), ("CB", Cb), ("RCB", Cb), ("RWB", Wb));

    /// <summary>
    /// The first entry is Default, and Groups keeps this order inside each back-line group.
    /// </summary>
    public static IReadOnlyList<SquadFormation> All { get; } =
    [
        Build("4-4-2", "Two banks of four and a strike pair. The shape the pitch starts in.",
            Keeper, BackFour,
            At(61, ("LM", Wg), ("LCM", Cm), ("RCM", Cm), ("RM", Wg)),
            At(85, ("ST", St), ("ST", St))),

        Build("4-4-1-1", "A flat four behind a withdrawn forward and a target man.",
            Keeper, BackFour,
            At(61, ("LM", Wg), ("LCM", Cm), ("RCM", Cm), ("RM", Wg)),
            At(AttackingDepth, ("AM", Am)),
            At(85, ("ST", St))),

        Build("4-2-3-1", "Two holders, a three across the front of midfield, one striker.",
            Keeper, BackFour,
            At(HoldingDepth, ("LDM", Dm), ("RDM", Dm)),
            At(AttackingDepth, ("LW", Wg), ("AM", Am), ("RW", Wg)),
            At(85, ("ST", St))),

        Build("4-3-3", "A midfield three, and a front three with the wide men high.",
            Keeper, BackFour,
            At(MidfieldDepth, ("LCM", Cm), ("CM", Cm), ("RCM", Cm)),
            At(85, ("LW", Wg), ("ST", St), ("RW", Wg))),

        Build("4-1-4-1", "One holder screening the back four, a flat four, a lone striker.",
            Keeper, BackFour,
            At(HoldingDepth, ("DM", Dm)),
            At(MidfieldDepth, ("LM", Wg), ("LCM", Cm), ("RCM", Cm), ("RM", Wg)),
            At(85, ("ST", St))),

        Build("4-1-2-1-2", "The midfield diamond, narrow, behind a strike pair.",
            Keeper, BackFour,
            At(HoldingDepth, ("DM", Dm)),
            At(MidfieldDepth, ("LCM", Cm), ("RCM", Cm)),
            At(AttackingDepth, ("AM", Am)),
            At(85, ("ST", St), ("ST", St))),

        Build("3-4-3", "Three at the back, wing backs in the four, a front three.",
            Keeper, BackThree,
            At(MidfieldDepth, ("LWB", Wb), ("LCM", Cm), ("RCM", Cm), ("RWB", Wb)),
            At(85, ("LW", Wg), ("ST", St), ("RW", Wg))),

        Build("3-5-2", "Wing backs pushed into a five, three in the middle, two up.",
            Keeper, BackThree,
            At(MidfieldDepth, ("LWB", Wb), ("LCM", Cm), ("CM", Cm), ("RCM", Cm), ("RWB", Wb)),
            At(85, ("ST", St), ("ST", St))),

        Build("3-4-2-1", "Three at the back, a four, two inside forwards behind a striker.",
            Keeper, BackThree,
            At(MidfieldDepth, ("LWB", Wb), ("LCM", Cm), ("RCM", Cm), ("RWB", Wb)),
            At(AttackingDepth, ("LAM", Am), ("RAM", Am)),
            At(85, ("ST", St))),

        Build("5-3-2", "Wing backs sitting in the back line, three in the middle, two up.",
            Keeper, BackFive,
            At(MidfieldDepth, ("LCM", Cm), ("CM", Cm), ("RCM", Cm)),
            At(85, ("ST", St), ("ST", St))),

        Build("5-4-1", "A back five and a flat four in front of it - the deep block.",
            Keeper, BackFive,
            At(MidfieldDepth, ("LM", Wg), ("LCM", Cm), ("RCM", Cm), ("RM", Wg)),
            At(85, ("ST", St))),

        Build("5-2-3", "A back five, two holders, and three left high to break.",
            Keeper, BackFive,
            At(HoldingDepth, ("LDM", Dm), ("RDM", Dm)),
            At(85, ("LW", Wg), ("ST", St), ("RW", Wg)))
    ];

    /// <summary>
    /// Keys are compared ordinally, as in 4231. ToDictionary throws if two shapes strip to the same
    /// key, and this field must come after All so that All is already built.
    /// </summary>
    private static readonly Dictionary<string, SquadFormation> ByKey =
        All.ToDictionary(f => f.Key, StringComparer.Ordinal);

    /// <summary>
    /// Groups by defender count in ascending order, so back three, back four and back five appear
    /// in that order.
    /// </summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<SquadFormation> Formations)> Groups { get; } =
        All.GroupBy(f => f.Defenders)
            .OrderBy(g => g.Key)
            .Select(g => (GroupName(g.Key), (IReadOnlyList<SquadFormation>)g.ToList()))
            .ToList();

    /// <summary>
    /// Returns null for a null or unknown key rather than throwing, and the confirm texts fall back
    /// to generic wording.
    /// </summary>
    public static SquadFormation? Find(string? key) =>
        key is not null && ByKey.TryGetValue(key, out var formation) ? formation : null;

    public static SquadFormation Default => All[0];

    /// <summary>
    /// Clamps the count into the table, so a negative count gets no positions and six or more get
    /// the five-lane layout.
    /// </summary>
    internal static IReadOnlyList<double> LaneTops(int count) =>
        Lanes[Math.Clamp(count, 0, Lanes.Length - 1)];

    private sealed record Line(double Depth, (string Dominant, string Role)[] Slots);

    /// <summary>
    /// Any count other than three or five is labelled as a back four.
    /// </summary>
    public static string GroupName(int defenders) => defenders switch
    {
        3 => "Back three",
        5 => "Back five",
        _ => "Back four"
    };

    private static Line At(double depth, params (string Dominant, string Role)[] slots) => new(depth, slots);

    private static SquadFormation Build(string name, string description, params Line[] lines)
    {
        var slots = new List<SquadFormationSlot>(11);
        foreach (var (depth, marking) in lines)
        {
            // Indexing by line length throws for a line of more than five slots.
            var tops = Lanes[marking.Length];
            for (var i = 0; i < marking.Length; i++)
                slots.Add(new SquadFormationSlot(marking[i].Dominant, marking[i].Role, depth, tops[i]));
        }

        // This runs while All is being initialized, so a miscounted shape surfaces as a
        // TypeInitializationException on first use of the class.
        if (slots.Count != 11)
            throw new InvalidOperationException($"The {name} quickset has {slots.Count} shirts, not eleven.");

        // The key drops the dashes, so 4-1-2-1-2 becomes 41212. The defender count comes from
        // lines[1], the line right after the keeper, so BackFive gives 5.
        return new SquadFormation(name.Replace("-", string.Empty), name, description, lines[1].Slots.Length, slots);
    }

    public static string PhaseSummary(SquadQuicksetChoice choice) => (choice.InPossession, choice.OutOfPossession) switch
    {
        (true, true) => "both phases",
        (true, false) => "in possession",
        (false, true) => "out of possession",
        _ => "neither phase",
    };

    public static string ConfirmTitle(SquadQuicksetChoice choice)
    {
        // With an unknown key the title leaves out both the shape and the phases.
        var formation = Find(choice.FormationKey);
        return formation is null
            ? "Quickset this shape?"
            : $"Quickset {formation.Name} {PhaseSummary(choice)}?";
    }

    public static string ConfirmMessage(SquadQuicksetChoice choice)
    {
        // Unlike ConfirmTitle, an unknown key still yields the full warning with the phases,
        // calling the shape new.
        var formation = Find(choice.FormationKey);
        return $"This replaces the position and role of all eleven panels {PhaseSummary(choice)}, and moves every " +
               $"panel into the {formation?.Name ?? "new"} shape. It cannot be undone, and it will " +
               "change your current setup. The players you have picked into rows are kept, though the suggested Now starters are worked out again from the new positions.";
    }
}
