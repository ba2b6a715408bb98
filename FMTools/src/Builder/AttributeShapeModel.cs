using FMTools.Models;
using FMTools.Models.AllPositions;

namespace FMTools.Builder;

/// <summary>
/// The league's attribute shape per position group: which group a record's position ratings
/// make him, and, from the fitted model, each slot's mean, spread and correlated components.
/// </summary>
/// <remarks>
/// The slot layout, the groups and the reading of position ratings are structural and real. The
/// fitted tables (per-group means by current ability, spreads and components) are not in the
/// repository, so they ship in their plainest form: every group models every slot; a slot's mean
/// is one straight line in current ability across the attribute scale, from 1 at ability 0 to 20
/// at ability 200, the same for every group (so any blend over the shares is that line); every
/// slot has the same spread; and <see cref="Draw"/> gives an independent standard-normal value
/// for each modelled slot, one component per slot.
/// </remarks>
public static class AttributeShapeModel
{
    /// <summary>
    /// The 54 attribute slots, in the save's person-record order (FMDatabase's PersonRecord.AttributeOffsets).
    /// Slots 24 and 25 are the strong and the weak foot.
    /// </summary>
    public static readonly string[] Slots =
    [
        "Crossing", "Dribbling", "Finishing", "Heading", "LongShots", "Marking", "OffTheBall", "Passing",
        "PenaltyTaking", "Tackling", "Vision", "Handling", "AerialReach", "CommandOfArea", "Communication", "Kicking",
        "Throwing", "Anticipation", "Decisions", "OneOnOnes", "Positioning", "Reflexes", "FirstTouch", "Technique",
        "StrongFoot", "WeakFoot", "Flair", "Corners", "Teamwork", "WorkRate", "LongThrows", "Eccentricity",
        "RushingOutTendency", "PunchingTendency", "Acceleration", "FreeKickTaking", "Strength", "Stamina", "Pace",
        "JumpingReach", "Leadership", "Dirtiness", "Balance", "Bravery", "Consistency", "Aggression", "Agility",
        "ImportantMatches", "InjuryProneness", "Versatility", "NaturalFitness", "Determination", "Composure", "Concentration",
    ];

    /// <summary>The position groups, by index; group 0 is the goalkeeper.</summary>
    public static readonly string[] Groups = ["GK", "FB", "CB", "DM", "CM", "W", "AM", "ST", "WB"];

    private static readonly string[] PositionTypes =
    [
        nameof(Goalkeeper), nameof(FullBack), nameof(CentralDefender), nameof(DefensiveMidfielder),
        nameof(CentralMidfielder), nameof(Winger), nameof(AttackingMidfielder), nameof(Striker), nameof(WingBack),
    ];

    /// <summary>
    /// The group of each of the fifteen position ratings: GK, sweeper, DL, DC, DR, DM, ML, MC, MR,
    /// AML, AMC, AMR, ST, WBL, WBR.
    /// </summary>
    private static readonly int[] GroupOfRating = [0, 2, 1, 2, 1, 3, 5, 4, 5, 5, 6, 5, 7, 8, 8];

    /// <summary>
    /// The group of the record's highest position rating (the earlier on a tie), or -1 when no
    /// rating is positive.
    /// </summary>
    public static int DominantGroup(IReadOnlyList<int> ratings)
    {
        var best = -1;
        var bestRating = 0;
        for (var i = 0; i < ratings.Count && i < GroupOfRating.Length; i++)
        {
            if (ratings[i] > bestRating)
            {
                bestRating = ratings[i];
                best = GroupOfRating[i];
            }
        }

        return best;
    }

    /// <summary>Each group's share of the record's ratings: its best rating over the sum of every group's best.</summary>
    public static double[] Shares(IReadOnlyList<int> ratings)
    {
        var best = new double[Groups.Length];
        for (var i = 0; i < ratings.Count && i < GroupOfRating.Length; i++)
            best[GroupOfRating[i]] = Math.Max(best[GroupOfRating[i]], Math.Max(ratings[i], 0));
        var total = best.Sum();
        return total <= 0 ? best : best.Select(rating => rating / total).ToArray();
    }

    /// <summary>The position type name (a PlayerBuildCatalog id) a group stands for.</summary>
    public static string PositionTypeOf(int group) => PositionTypes[group];

    /// <summary>The group a position belongs to; -1 for a position no group covers.</summary>
    public static int GroupOf(Position position) => Array.IndexOf(PositionTypes, position.GetType().Name);

    /// <summary>The attribute scale's ends, and the ability at which the mean reaches its top.</summary>
    private const double LowestMean = 1, HighestMean = 20, TopAbility = 200;

    /// <summary>The one spread of every slot, in attribute points.</summary>
    private const double Spread = 3;

    /// <summary>Whether the fitted model covers this slot for this group: every slot of every group.</summary>
    public static bool Models(int group, int slot) => group >= 0 && group < Groups.Length;

    /// <summary>
    /// The fitted mean of a slot at a current ability, blended over the shares: every group's mean
    /// is the same line, 1 at ability 0 up to 20 at ability 200, so the blend is that line.
    /// </summary>
    public static double Mean(IReadOnlyList<double> shares, int slot, int currentAbility) =>
        LowestMean + (HighestMean - LowestMean) * currentAbility / TopAbility;

    /// <summary>The fitted spread of a slot in a group; 0 where unfitted.</summary>
    public static double Sigma(int group, int slot) => Models(group, slot) ? Spread : 0;

    /// <summary>The number of components fitted for a group: one per modelled slot.</summary>
    public static int ComponentCount(int group) => Enumerable.Range(0, Slots.Length).Count(slot => Models(group, slot));

    /// <summary>
    /// One draw per slot, in standard units: an independent standard-normal value for each modelled
    /// slot (Box-Muller), 0 for every slot without fitted components.
    /// </summary>
    public static double[] Draw(int group, Random random)
    {
        var draw = new double[Slots.Length];
        for (var slot = 0; slot < draw.Length; slot++)
        {
            if (Models(group, slot))
                draw[slot] = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        }

        return draw;
    }
}
