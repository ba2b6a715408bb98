/*
 * Turns a football position and an attribute into a CA-per-season cost. Costs come from one nested
 * dictionary built when the type is initialised, and the methods shown here only read it. Cost
 * tests the attribute's category first and returns 0 for Hidden, then looks up the row for the
 * position's runtime type name, and falls back to DefaultCost when the row or the attribute is
 * missing. Knows reports whether a position's type has a row at all, so callers can tell a real
 * table value from a fallback. Rows are keyed by the simple type name, so the namespace does not
 * matter.
 */
using FMTools.Models;

namespace FMTools.Projection;

/// <summary>
/// Per-(position, attribute) CA cost table, keyed by the position's concrete type name.
/// </summary>
/// <remarks>
/// Attributes absent from a position's inner map cost <see cref="DefaultCost"/>, and
/// attributes whose mapped category is <see cref="AttributeCategory.Hidden"/> always cost 0.
/// </remarks>
public static class CaAttributeCostTable
{
    /// <summary>Cost of a position/attribute pair absent from the table (CA/season).</summary>
    public const double DefaultCost = 0.5;

    /// <summary>
    /// The outer key is the simple runtime type name, as GetType().Name returns it, compared with
    /// the default ordinal, case-sensitive string comparer. A Position subclass must therefore
    /// carry exactly one of these nine names. A subclass of, say, Striker that has a different name
    /// gets no row and falls back to the default cost. Each inner entry is filled through the
    /// indexer, so a repeated attribute key in a row would not throw: the later value silently
    /// replaces the earlier one. An explicit 0.000 entry differs from a missing one. Goalkeeper
    /// with Crossing yields 0, while an attribute that is absent from a row yields 0.5.
    /// </summary>
    static readonly Dictionary<string, Dictionary<AttributeType, double>> Table = new()
    {
        ["Goalkeeper"] = new()
        {
            [AttributeType.Decisions] = 1.962, [AttributeType.Reflexes] = 1.545, [AttributeType.Handling] = 1.458,
            [AttributeType.Agility] = 1.361, [AttributeType.AerialReach] = 1.111, [AttributeType.Acceleration] = 1.038,
            [AttributeType.CommandOfArea] = 0.971, [AttributeType.Communication] = 0.889, [AttributeType.Bravery] = 0.882,
            [AttributeType.Positioning] = 0.875, [AttributeType.Concentration] = 0.839, [AttributeType.Kicking] = 0.833,
            [AttributeType.OneOnOnes] = 0.746, [AttributeType.Anticipation] = 0.652, [AttributeType.Passing] = 0.531,
            [AttributeType.Strength] = 0.473, [AttributeType.Pace] = 0.434, [AttributeType.Teamwork] = 0.414,
            [AttributeType.FirstTouch] = 0.373, [AttributeType.Balance] = 0.332, [AttributeType.Stamina] = 0.327,
            [AttributeType.Leadership] = 0.265, [AttributeType.Throwing] = 0.229, [AttributeType.Vision] = 0.218,
            [AttributeType.Composure] = 0.203, [AttributeType.Tackling] = 0.151, [AttributeType.Flair] = 0.149,
            [AttributeType.JumpingReach] = 0.146, [AttributeType.Heading] = 0.108, [AttributeType.Corners] = 0.091,
            [AttributeType.Dribbling] = 0.056, [AttributeType.LongThrows] = 0.021, [AttributeType.Crossing] = 0.000,
            [AttributeType.Finishing] = 0.000, [AttributeType.LongShots] = 0.000, [AttributeType.Marking] = 0.000,
            [AttributeType.OffTheBall] = 0.000, [AttributeType.PenaltyTaking] = 0.000, [AttributeType.Technique] = 0.000,
            [AttributeType.WorkRate] = 0.000, [AttributeType.Eccentricity] = 0.000,
            [AttributeType.RushingOutTendency] = 0.000, [AttributeType.PunchingTendency] = 0.000,
            [AttributeType.FreeKickTaking] = 0.000, [AttributeType.Aggression] = 0.000,
            [AttributeType.NaturalFitness] = 0.000, [AttributeType.Determination] = 0.000,
        },
        ["CentralDefender"] = new()
        {
            [AttributeType.Decisions] = 2.082, [AttributeType.Positioning] = 1.671, [AttributeType.Marking] = 1.589,
            [AttributeType.JumpingReach] = 1.308, [AttributeType.Agility] = 1.227, [AttributeType.Acceleration] = 1.185,
            [AttributeType.Strength] = 1.140, [AttributeType.Tackling] = 0.944, [AttributeType.Anticipation] = 0.868,
            [AttributeType.Heading] = 0.706, [AttributeType.Concentration] = 0.593, [AttributeType.Pace] = 0.551,
            [AttributeType.Stamina] = 0.542, [AttributeType.FirstTouch] = 0.508, [AttributeType.WorkRate] = 0.387,
            [AttributeType.Bravery] = 0.367, [AttributeType.Balance] = 0.308, [AttributeType.Leadership] = 0.304,
            [AttributeType.Crossing] = 0.300, [AttributeType.Vision] = 0.289, [AttributeType.LongShots] = 0.256,
            [AttributeType.Eccentricity] = 0.245, [AttributeType.Passing] = 0.238, [AttributeType.Throwing] = 0.230,
            [AttributeType.Composure] = 0.229, [AttributeType.OneOnOnes] = 0.181, [AttributeType.LongThrows] = 0.168,
            [AttributeType.Flair] = 0.148, [AttributeType.FreeKickTaking] = 0.147, [AttributeType.Corners] = 0.142,
            [AttributeType.Dribbling] = 0.138, [AttributeType.OffTheBall] = 0.119, [AttributeType.Finishing] = 0.100,
            [AttributeType.Reflexes] = 0.065, [AttributeType.Aggression] = 0.059, [AttributeType.Technique] = 0.044,
            [AttributeType.Teamwork] = 0.036, [AttributeType.RushingOutTendency] = 0.031, [AttributeType.Determination] = 0.008,
            [AttributeType.PenaltyTaking] = 0.000, [AttributeType.Handling] = 0.000, [AttributeType.AerialReach] = 0.000,
            [AttributeType.CommandOfArea] = 0.000, [AttributeType.Communication] = 0.000, [AttributeType.Kicking] = 0.000,
            [AttributeType.PunchingTendency] = 0.000, [AttributeType.NaturalFitness] = 0.000,
        },
        ["FullBack"] = new()
        {
            [AttributeType.Pace] = 1.881, [AttributeType.Decisions] = 1.550, [AttributeType.Acceleration] = 1.423,
            [AttributeType.Stamina] = 1.153, [AttributeType.Strength] = 1.107, [AttributeType.Positioning] = 0.932,
            [AttributeType.Agility] = 0.903, [AttributeType.Concentration] = 0.766, [AttributeType.Anticipation] = 0.700,
            [AttributeType.FirstTouch] = 0.660, [AttributeType.Heading] = 0.647, [AttributeType.Tackling] = 0.646,
            [AttributeType.Passing] = 0.566, [AttributeType.Marking] = 0.492, [AttributeType.Technique] = 0.483,
            [AttributeType.Teamwork] = 0.416, [AttributeType.Vision] = 0.388, [AttributeType.JumpingReach] = 0.314,
            [AttributeType.Kicking] = 0.299, [AttributeType.Flair] = 0.279, [AttributeType.PenaltyTaking] = 0.277,
            [AttributeType.Balance] = 0.266, [AttributeType.Bravery] = 0.265, [AttributeType.FreeKickTaking] = 0.253,
            [AttributeType.Finishing] = 0.229, [AttributeType.OffTheBall] = 0.226, [AttributeType.Composure] = 0.224,
            [AttributeType.WorkRate] = 0.206, [AttributeType.OneOnOnes] = 0.181, [AttributeType.Crossing] = 0.161,
            [AttributeType.LongShots] = 0.142, [AttributeType.Leadership] = 0.131, [AttributeType.Handling] = 0.115,
            [AttributeType.Dribbling] = 0.095, [AttributeType.Corners] = 0.089, [AttributeType.CommandOfArea] = 0.055,
            [AttributeType.NaturalFitness] = 0.043, [AttributeType.LongThrows] = 0.007, [AttributeType.Determination] = 0.004,
            [AttributeType.AerialReach] = 0.000, [AttributeType.Communication] = 0.000, [AttributeType.Throwing] = 0.000,
            [AttributeType.Reflexes] = 0.000, [AttributeType.Eccentricity] = 0.000, [AttributeType.RushingOutTendency] = 0.000,
            [AttributeType.PunchingTendency] = 0.000, [AttributeType.Aggression] = 0.000,
        },
        ["WingBack"] = new()
        {
            [AttributeType.Acceleration] = 2.511, [AttributeType.Stamina] = 1.434, [AttributeType.Agility] = 1.331,
            [AttributeType.Strength] = 1.218, [AttributeType.PunchingTendency] = 1.194, [AttributeType.FirstTouch] = 0.999,
            [AttributeType.Throwing] = 0.949, [AttributeType.Anticipation] = 0.923, [AttributeType.Pace] = 0.922,
            [AttributeType.Reflexes] = 0.867, [AttributeType.WorkRate] = 0.750, [AttributeType.Decisions] = 0.720,
            [AttributeType.Dribbling] = 0.663, [AttributeType.Composure] = 0.653, [AttributeType.Passing] = 0.640,
            [AttributeType.OffTheBall] = 0.639, [AttributeType.Finishing] = 0.615, [AttributeType.Tackling] = 0.603,
            [AttributeType.Corners] = 0.598, [AttributeType.Balance] = 0.481, [AttributeType.RushingOutTendency] = 0.467,
            [AttributeType.Marking] = 0.440, [AttributeType.Concentration] = 0.418, [AttributeType.LongThrows] = 0.361,
            [AttributeType.Positioning] = 0.341, [AttributeType.FreeKickTaking] = 0.323, [AttributeType.Leadership] = 0.238,
            [AttributeType.Bravery] = 0.226, [AttributeType.Crossing] = 0.225, [AttributeType.Eccentricity] = 0.204,
            [AttributeType.LongShots] = 0.204, [AttributeType.Vision] = 0.192, [AttributeType.Flair] = 0.191,
            [AttributeType.AerialReach] = 0.189, [AttributeType.JumpingReach] = 0.185, [AttributeType.Determination] = 0.177,
            [AttributeType.Aggression] = 0.144, [AttributeType.Teamwork] = 0.141, [AttributeType.NaturalFitness] = 0.018,
            [AttributeType.PenaltyTaking] = 0.004, [AttributeType.Heading] = 0.000, [AttributeType.Handling] = 0.000,
            [AttributeType.CommandOfArea] = 0.000, [AttributeType.Communication] = 0.000, [AttributeType.Kicking] = 0.000,
            [AttributeType.OneOnOnes] = 0.000, [AttributeType.Technique] = 0.000,
        },
        ["DefensiveMidfielder"] = new()
        {
            [AttributeType.Decisions] = 1.991, [AttributeType.Agility] = 1.205, [AttributeType.Acceleration] = 1.193,
            [AttributeType.Strength] = 0.981, [AttributeType.Tackling] = 0.952, [AttributeType.Anticipation] = 0.877,
            [AttributeType.PunchingTendency] = 0.860, [AttributeType.Kicking] = 0.803, [AttributeType.Pace] = 0.789,
            [AttributeType.Marking] = 0.784, [AttributeType.Positioning] = 0.759, [AttributeType.Stamina] = 0.733,
            [AttributeType.Passing] = 0.669, [AttributeType.FirstTouch] = 0.664, [AttributeType.Vision] = 0.653,
            [AttributeType.Reflexes] = 0.583, [AttributeType.WorkRate] = 0.469, [AttributeType.Balance] = 0.460,
            [AttributeType.Corners] = 0.435, [AttributeType.LongThrows] = 0.423, [AttributeType.JumpingReach] = 0.404,
            [AttributeType.Heading] = 0.362, [AttributeType.Dribbling] = 0.352, [AttributeType.Concentration] = 0.345,
            [AttributeType.Flair] = 0.342, [AttributeType.OffTheBall] = 0.305, [AttributeType.Crossing] = 0.305,
            [AttributeType.Teamwork] = 0.290, [AttributeType.CommandOfArea] = 0.275, [AttributeType.AerialReach] = 0.273,
            [AttributeType.Technique] = 0.207, [AttributeType.LongShots] = 0.191, [AttributeType.Finishing] = 0.190,
            [AttributeType.Leadership] = 0.189, [AttributeType.Bravery] = 0.187, [AttributeType.PenaltyTaking] = 0.169,
            [AttributeType.Aggression] = 0.164, [AttributeType.Composure] = 0.152, [AttributeType.Communication] = 0.114,
            [AttributeType.Determination] = 0.052, [AttributeType.FreeKickTaking] = 0.040, [AttributeType.Eccentricity] = 0.009,
            [AttributeType.Handling] = 0.000, [AttributeType.Throwing] = 0.000, [AttributeType.OneOnOnes] = 0.000,
            [AttributeType.RushingOutTendency] = 0.000, [AttributeType.NaturalFitness] = 0.000,
        },
        ["CentralMidfielder"] = new()
        {
            [AttributeType.Acceleration] = 1.337, [AttributeType.Decisions] = 1.307, [AttributeType.Stamina] = 1.220,
            [AttributeType.FirstTouch] = 1.166, [AttributeType.Agility] = 1.163, [AttributeType.Pace] = 1.062,
            [AttributeType.Vision] = 0.996, [AttributeType.Passing] = 0.852, [AttributeType.Technique] = 0.770,
            [AttributeType.Strength] = 0.758, [AttributeType.Anticipation] = 0.599, [AttributeType.Positioning] = 0.528,
            [AttributeType.WorkRate] = 0.507, [AttributeType.Tackling] = 0.470, [AttributeType.Concentration] = 0.449,
            [AttributeType.Finishing] = 0.428, [AttributeType.Composure] = 0.405, [AttributeType.Dribbling] = 0.367,
            [AttributeType.Balance] = 0.355, [AttributeType.LongShots] = 0.349, [AttributeType.Marking] = 0.326,
            [AttributeType.Teamwork] = 0.318, [AttributeType.OffTheBall] = 0.313, [AttributeType.Flair] = 0.282,
            [AttributeType.Heading] = 0.281, [AttributeType.FreeKickTaking] = 0.255, [AttributeType.Bravery] = 0.234,
            [AttributeType.Crossing] = 0.221, [AttributeType.JumpingReach] = 0.178, [AttributeType.OneOnOnes] = 0.151,
            [AttributeType.Leadership] = 0.151, [AttributeType.RushingOutTendency] = 0.094, [AttributeType.PenaltyTaking] = 0.077,
            [AttributeType.LongThrows] = 0.066, [AttributeType.Corners] = 0.054, [AttributeType.Aggression] = 0.029,
            [AttributeType.Eccentricity] = 0.017, [AttributeType.Handling] = 0.000, [AttributeType.AerialReach] = 0.000,
            [AttributeType.CommandOfArea] = 0.000, [AttributeType.Communication] = 0.000, [AttributeType.Kicking] = 0.000,
            [AttributeType.Throwing] = 0.000, [AttributeType.Reflexes] = 0.000, [AttributeType.PunchingTendency] = 0.000,
            [AttributeType.NaturalFitness] = 0.000, [AttributeType.Determination] = 0.000,
        },
        ["AttackingMidfielder"] = new()
        {
            [AttributeType.Acceleration] = 2.008, [AttributeType.Pace] = 1.453, [AttributeType.Agility] = 1.314,
            [AttributeType.Stamina] = 1.255, [AttributeType.FirstTouch] = 1.119, [AttributeType.Vision] = 1.065,
            [AttributeType.Technique] = 0.987, [AttributeType.Decisions] = 0.965, [AttributeType.Strength] = 0.789,
            [AttributeType.Passing] = 0.649, [AttributeType.Crossing] = 0.548, [AttributeType.Finishing] = 0.519,
            [AttributeType.WorkRate] = 0.495, [AttributeType.Concentration] = 0.479, [AttributeType.Composure] = 0.443,
            [AttributeType.Dribbling] = 0.436, [AttributeType.LongShots] = 0.420, [AttributeType.Teamwork] = 0.405,
            [AttributeType.OffTheBall] = 0.402, [AttributeType.OneOnOnes] = 0.385, [AttributeType.Balance] = 0.342,
            [AttributeType.PenaltyTaking] = 0.332, [AttributeType.Anticipation] = 0.308, [AttributeType.LongThrows] = 0.246,
            [AttributeType.Marking] = 0.198, [AttributeType.Positioning] = 0.195, [AttributeType.JumpingReach] = 0.192,
            [AttributeType.Bravery] = 0.189, [AttributeType.PunchingTendency] = 0.172, [AttributeType.Tackling] = 0.138,
            [AttributeType.Corners] = 0.128, [AttributeType.Leadership] = 0.126, [AttributeType.Aggression] = 0.105,
            [AttributeType.FreeKickTaking] = 0.021, [AttributeType.Determination] = 0.018, [AttributeType.CommandOfArea] = 0.002,
            [AttributeType.Heading] = 0.000, [AttributeType.Handling] = 0.000, [AttributeType.AerialReach] = 0.000,
            [AttributeType.Communication] = 0.000, [AttributeType.Kicking] = 0.000, [AttributeType.Throwing] = 0.000,
            [AttributeType.Reflexes] = 0.000, [AttributeType.Flair] = 0.000, [AttributeType.Eccentricity] = 0.000,
            [AttributeType.RushingOutTendency] = 0.000, [AttributeType.NaturalFitness] = 0.000,
        },
        ["Winger"] = new()
        {
            [AttributeType.Acceleration] = 2.160, [AttributeType.Pace] = 1.982, [AttributeType.Stamina] = 1.464,
            [AttributeType.Reflexes] = 1.450, [AttributeType.Agility] = 1.415, [AttributeType.FirstTouch] = 1.082,
            [AttributeType.Strength] = 1.074, [AttributeType.Dribbling] = 0.926, [AttributeType.Handling] = 0.918,
            [AttributeType.Decisions] = 0.792, [AttributeType.Flair] = 0.670, [AttributeType.Positioning] = 0.649,
            [AttributeType.Concentration] = 0.607, [AttributeType.OffTheBall] = 0.600, [AttributeType.Crossing] = 0.502,
            [AttributeType.Anticipation] = 0.445, [AttributeType.Vision] = 0.417, [AttributeType.Tackling] = 0.410,
            [AttributeType.Composure] = 0.362, [AttributeType.OneOnOnes] = 0.311, [AttributeType.Throwing] = 0.307,
            [AttributeType.WorkRate] = 0.301, [AttributeType.LongShots] = 0.282, [AttributeType.Balance] = 0.274,
            [AttributeType.Passing] = 0.250, [AttributeType.Finishing] = 0.244, [AttributeType.Teamwork] = 0.218,
            [AttributeType.Bravery] = 0.210, [AttributeType.Corners] = 0.199, [AttributeType.Marking] = 0.192,
            [AttributeType.Heading] = 0.166, [AttributeType.PenaltyTaking] = 0.157, [AttributeType.Technique] = 0.129,
            [AttributeType.FreeKickTaking] = 0.120, [AttributeType.JumpingReach] = 0.090, [AttributeType.Determination] = 0.081,
            [AttributeType.Leadership] = 0.081, [AttributeType.AerialReach] = 0.000, [AttributeType.CommandOfArea] = 0.000,
            [AttributeType.Communication] = 0.000, [AttributeType.Kicking] = 0.000, [AttributeType.LongThrows] = 0.000,
            [AttributeType.Eccentricity] = 0.000, [AttributeType.RushingOutTendency] = 0.000, [AttributeType.PunchingTendency] = 0.000,
            [AttributeType.Aggression] = 0.000, [AttributeType.NaturalFitness] = 0.000,
        },
        ["Striker"] = new()
        {
            [AttributeType.Acceleration] = 1.808, [AttributeType.Pace] = 1.464, [AttributeType.Finishing] = 1.113,
            [AttributeType.Strength] = 0.964, [AttributeType.FirstTouch] = 0.873, [AttributeType.Agility] = 0.872,
            [AttributeType.Stamina] = 0.847, [AttributeType.Composure] = 0.816, [AttributeType.OffTheBall] = 0.798,
            [AttributeType.Dribbling] = 0.767, [AttributeType.Heading] = 0.763, [AttributeType.Decisions] = 0.743,
            [AttributeType.JumpingReach] = 0.711, [AttributeType.Anticipation] = 0.688, [AttributeType.Crossing] = 0.639,
            [AttributeType.Technique] = 0.527, [AttributeType.Vision] = 0.438, [AttributeType.Passing] = 0.426,
            [AttributeType.Balance] = 0.325, [AttributeType.Concentration] = 0.262, [AttributeType.WorkRate] = 0.261,
            [AttributeType.LongThrows] = 0.236, [AttributeType.Teamwork] = 0.208, [AttributeType.LongShots] = 0.207,
            [AttributeType.FreeKickTaking] = 0.167, [AttributeType.Bravery] = 0.161, [AttributeType.Flair] = 0.160,
            [AttributeType.Tackling] = 0.150, [AttributeType.Leadership] = 0.142, [AttributeType.Marking] = 0.131,
            [AttributeType.Communication] = 0.111, [AttributeType.Corners] = 0.100, [AttributeType.AerialReach] = 0.095,
            [AttributeType.Positioning] = 0.072, [AttributeType.PenaltyTaking] = 0.072, [AttributeType.NaturalFitness] = 0.044,
            [AttributeType.Aggression] = 0.030, [AttributeType.PunchingTendency] = 0.030, [AttributeType.CommandOfArea] = 0.016,
            [AttributeType.Kicking] = 0.014, [AttributeType.Determination] = 0.012, [AttributeType.Handling] = 0.000,
            [AttributeType.Throwing] = 0.000, [AttributeType.OneOnOnes] = 0.000, [AttributeType.Reflexes] = 0.000,
            [AttributeType.Eccentricity] = 0.000, [AttributeType.RushingOutTendency] = 0.000,
        },
    };

    /// <summary>
    /// CA cost of <paramref name="attribute"/> for <paramref name="position"/>:
    /// the table value (CA/season), <see cref="DefaultCost"/> when the position/attribute
    /// pair is absent, or <c>0</c> when the attribute's category is
    /// <see cref="AttributeCategory.Hidden"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="position"/> is <c>null</c>.</exception>
    public static double Cost(Position position, AttributeType attribute)
    {
        // The null check runs before the Hidden test. A null position therefore throws
        // ArgumentNullException even for an attribute that would otherwise cost 0, and every later
        // step can assume position is non-null when it calls GetType.
        ArgumentNullException.ThrowIfNull(position);

        // The category test takes priority over the table. Any attribute in the Hidden category
        // costs 0 whatever number its row lists, even when that number is positive. It also costs
        // 0 for positions that have no row, which would otherwise give DefaultCost. Moving this
        // check below the table lookup would change both of those results.
        if (AttributeCategoryMap.Of(attribute) == AttributeCategory.Hidden)
        {
            // Callers get exactly 0.0 here, not DefaultCost. Summing costs over a set of
            // attributes therefore adds nothing for Hidden ones, whichever position is passed.
            return 0.0;
        }

        // This is a two-level lookup: position type name to row, then attribute to cost. The &&
        // short-circuits, so the inner lookup runs only when a row exists, and either miss yields
        // DefaultCost. For example, a Striker instance with Finishing, if Finishing is not Hidden,
        // finds the Striker row and returns 1.113. An instance of a position class with no row
        // returns 0.5 for every non-Hidden attribute. A listed attribute returns its stored value
        // unchanged, including 0.000.
        return Table.TryGetValue(position.GetType().Name, out var positionCosts)
               && positionCosts.TryGetValue(attribute, out var cost)
            ? cost
            : DefaultCost;
    }

    /// <summary>
    /// True when <see cref="Table"/> has an entry for the position's concrete type name.
    /// </summary>
    public static bool Knows(Position position) =>
        position is not null && Table.ContainsKey(position.GetType().Name);
}
