/*
 * Assigns each of 51 attribute types to one of six categories through a fixed lookup table, and
 * uses that table to decide which attributes grow. AttributeGrowth.Develops first rules out the
 * three goalkeeper tendencies held in its own set, then asks AttributeCategoryMap.Of for the
 * category and rules out Hidden, so only the remaining attributes develop. The tendencies still
 * sit in the Goalkeeping category of the table; only the separate set marks them as not
 * developing. Both classes are static, and their collections are built once during type
 * initialisation.
 */
using FMTools.Models;

namespace FMTools.Projection;

/// <summary>
/// Lookup of the category of each categorised <see cref="AttributeType"/>.
/// </summary>
public static class AttributeCategoryMap
{
    /// <summary>
    /// Built with indexer assignments, so a key listed twice would silently keep its later category
    /// rather than fail at start-up; the group counts in the comments sum to 51 entries.
    /// </summary>
    private static readonly Dictionary<AttributeType, AttributeCategory> Map = new()
    {
        // Technical (10).
        [AttributeType.Crossing] = AttributeCategory.Technical,
        [AttributeType.Dribbling] = AttributeCategory.Technical,
        [AttributeType.Finishing] = AttributeCategory.Technical,
        [AttributeType.FirstTouch] = AttributeCategory.Technical,
        [AttributeType.Heading] = AttributeCategory.Technical,
        [AttributeType.LongShots] = AttributeCategory.Technical,
        [AttributeType.Marking] = AttributeCategory.Technical,
        [AttributeType.Passing] = AttributeCategory.Technical,
        [AttributeType.Tackling] = AttributeCategory.Technical,
        [AttributeType.Technique] = AttributeCategory.Technical,
        // Mental (14).
        [AttributeType.Aggression] = AttributeCategory.Mental,
        [AttributeType.Anticipation] = AttributeCategory.Mental,
        [AttributeType.Bravery] = AttributeCategory.Mental,
        [AttributeType.Composure] = AttributeCategory.Mental,
        [AttributeType.Concentration] = AttributeCategory.Mental,
        [AttributeType.Decisions] = AttributeCategory.Mental,
        [AttributeType.Determination] = AttributeCategory.Mental,
        [AttributeType.Flair] = AttributeCategory.Mental,
        [AttributeType.Leadership] = AttributeCategory.Mental,
        [AttributeType.OffTheBall] = AttributeCategory.Mental,
        [AttributeType.Positioning] = AttributeCategory.Mental,
        [AttributeType.Teamwork] = AttributeCategory.Mental,
        [AttributeType.Vision] = AttributeCategory.Mental,
        [AttributeType.WorkRate] = AttributeCategory.Mental,
        // Physical (8).
        [AttributeType.Acceleration] = AttributeCategory.Physical,
        [AttributeType.Agility] = AttributeCategory.Physical,
        [AttributeType.Balance] = AttributeCategory.Physical,
        [AttributeType.JumpingReach] = AttributeCategory.Physical,
        [AttributeType.NaturalFitness] = AttributeCategory.Physical,
        [AttributeType.Pace] = AttributeCategory.Physical,
        [AttributeType.Stamina] = AttributeCategory.Physical,
        [AttributeType.Strength] = AttributeCategory.Physical,
        // Goalkeeping (11).
        [AttributeType.AerialReach] = AttributeCategory.Goalkeeping,
        [AttributeType.CommandOfArea] = AttributeCategory.Goalkeeping,
        [AttributeType.Communication] = AttributeCategory.Goalkeeping,
        [AttributeType.Eccentricity] = AttributeCategory.Goalkeeping,
        [AttributeType.Handling] = AttributeCategory.Goalkeeping,
        [AttributeType.Kicking] = AttributeCategory.Goalkeeping,
        [AttributeType.OneOnOnes] = AttributeCategory.Goalkeeping,
        [AttributeType.PunchingTendency] = AttributeCategory.Goalkeeping,
        [AttributeType.Reflexes] = AttributeCategory.Goalkeeping,
        [AttributeType.RushingOutTendency] = AttributeCategory.Goalkeeping,
        [AttributeType.Throwing] = AttributeCategory.Goalkeeping,
        // SetPieces (4).
        [AttributeType.Corners] = AttributeCategory.SetPieces,
        [AttributeType.FreeKickTaking] = AttributeCategory.SetPieces,
        [AttributeType.LongThrows] = AttributeCategory.SetPieces,
        [AttributeType.PenaltyTaking] = AttributeCategory.SetPieces,
        // Hidden (4).
        [AttributeType.Consistency] = AttributeCategory.Hidden,
        [AttributeType.ImportantMatches] = AttributeCategory.Hidden,
        [AttributeType.Pressure] = AttributeCategory.Hidden,
        [AttributeType.Temperament] = AttributeCategory.Hidden,
    };

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for any type missing from the table.
    /// Develops reaches this call only for types outside the tendency set, because &amp;&amp; stops
    /// at the first false operand, so every other type passed to Develops must be in the table. For
    /// example, Develops(Stamina) finds it outside the set, looks up Physical and returns true,
    /// while Develops(Pressure) looks up Hidden and returns false.
    /// </summary>
    public static AttributeCategory Of(AttributeType type) => Map[type];
}

/// <summary>
/// Whether an attribute develops under growth — tendencies and hidden attributes do not.
/// </summary>
public static class AttributeGrowth
{
    // The persistent GK tendencies.
    private static readonly HashSet<AttributeType> Tendencies =
    [
        AttributeType.Eccentricity,
        AttributeType.PunchingTendency,
        AttributeType.RushingOutTendency,
    ];

    /// <summary>Whether <paramref name="type"/> develops toward its peak (not a tendency, not hidden).</summary>
    public static bool Develops(AttributeType type) =>
        !Tendencies.Contains(type) && AttributeCategoryMap.Of(type) != AttributeCategory.Hidden;

    /// <summary>Whether <paramref name="type"/> is a persistent tendency.</summary>
    public static bool IsTendency(AttributeType type) => Tendencies.Contains(type);
}
