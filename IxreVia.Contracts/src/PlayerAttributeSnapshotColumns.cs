/*
 * Lists the player attribute snapshot's columns, each as a name paired with the SQLite type it is
 * stored as, and builds a comma-joined string of those names once. The snapshot builders and
 * readers both read this one list. NameList is derived from All when the type is initialized, so
 * it reflects All's entries in declaration order.
 */
namespace IxreVia.Contracts;

/// <summary>
/// Snapshot column definitions shared by the snapshot builders and readers.
/// </summary>
public static class PlayerAttributeSnapshotColumns
{
    /// <summary>
    /// This field must stay declared above NameList, because static initializers run in textual
    /// order and NameList reads All. The second element can carry a collation clause as well as a
    /// type: "TEXT COLLATE NOCASE" makes SQLite compare and sort Club and ClubName without regard
    /// to ASCII case. The list also includes the hidden mental attributes such as Loyalty and
    /// Temperament, so they appear in NameList too.
    /// </summary>
    public static readonly (string Name, string SqliteType)[] All =
    [
        ("Age", "INTEGER"),
        ("ClubId", "INTEGER"), ("Club", "TEXT COLLATE NOCASE"), ("ClubName", "TEXT COLLATE NOCASE"), ("PositionSummary", "TEXT"),
        ("IsGoalkeeper", "INTEGER"), ("HeightCm", "INTEGER"), ("WeightKg", "INTEGER"),
        ("WageGbpPerWeek", "INTEGER"),
        ("CurrentAbility", "INTEGER"), ("PotentialAbility", "INTEGER"),
        ("PotentialAbilityMin", "INTEGER"), ("PotentialAbilityMax", "INTEGER"), ("PotentialAbilityIsRange", "INTEGER"),
        ("HomeReputation", "INTEGER"), ("CurrentReputation", "INTEGER"), ("WorldReputation", "INTEGER"),
        ("TraitMask", "INTEGER"), ("TraitCount", "INTEGER"), ("Traits", "TEXT"),
        // One column per position.
        ("PosGoalkeeper", "INTEGER"),
        ("PosDefenderLeft", "INTEGER"), ("PosDefenderCentre", "INTEGER"), ("PosDefenderRight", "INTEGER"),
        ("PosWingBackLeft", "INTEGER"), ("PosWingBackRight", "INTEGER"),
        ("PosDefensiveMidfielder", "INTEGER"), ("PosMidfielderLeft", "INTEGER"), ("PosMidfielderCentre", "INTEGER"), ("PosMidfielderRight", "INTEGER"),
        ("PosAttackingMidfielderLeft", "INTEGER"), ("PosAttackingMidfielderCentre", "INTEGER"), ("PosAttackingMidfielderRight", "INTEGER"),
        ("PosStriker", "INTEGER"),
        ("Crossing", "INTEGER"), ("Dribbling", "INTEGER"), ("Finishing", "INTEGER"), ("FirstTouch", "INTEGER"),
        ("Heading", "INTEGER"), ("LongShots", "INTEGER"), ("Marking", "INTEGER"), ("Passing", "INTEGER"),
        ("Tackling", "INTEGER"), ("Technique", "INTEGER"),
        ("Corners", "INTEGER"), ("FreeKickTaking", "INTEGER"), ("LongThrows", "INTEGER"), ("PenaltyTaking", "INTEGER"),
        ("Aggression", "INTEGER"), ("Anticipation", "INTEGER"), ("Bravery", "INTEGER"), ("Composure", "INTEGER"),
        ("Concentration", "INTEGER"), ("Decisions", "INTEGER"), ("Determination", "INTEGER"), ("Flair", "INTEGER"),
        ("Leadership", "INTEGER"), ("OffTheBall", "INTEGER"), ("Positioning", "INTEGER"), ("Teamwork", "INTEGER"),
        ("Vision", "INTEGER"), ("WorkRate", "INTEGER"),
        ("Acceleration", "INTEGER"), ("Agility", "INTEGER"), ("Balance", "INTEGER"), ("JumpingReach", "INTEGER"),
        ("NaturalFitness", "INTEGER"), ("Pace", "INTEGER"), ("Stamina", "INTEGER"),
        ("Strength", "INTEGER"),
        ("AerialReach", "INTEGER"), ("CommandOfArea", "INTEGER"), ("Communication", "INTEGER"), ("Eccentricity", "INTEGER"),
        ("Handling", "INTEGER"), ("Kicking", "INTEGER"), ("PunchingTendency", "INTEGER"), ("RushingOutTendency", "INTEGER"),
        ("Throwing", "INTEGER"), ("OneOnOnes", "INTEGER"), ("Reflexes", "INTEGER"),
        ("Adaptability", "INTEGER"), ("Ambition", "INTEGER"), ("Loyalty", "INTEGER"), ("Pressure", "INTEGER"),
        ("Professionalism", "INTEGER"), ("Sportsmanship", "INTEGER"), ("Temperament", "INTEGER"),
        ("Controversy", "INTEGER"), ("Consistency", "INTEGER"), ("ImportantMatches", "INTEGER"), ("InjuryProneness", "INTEGER"),
        ("Dirtiness", "INTEGER"), ("Versatility", "INTEGER"),
        ("LeftFoot", "INTEGER"), ("RightFoot", "INTEGER")
    ];

    /// <summary>The snapshot's column names, comma-joined, for error messages that list every valid name.</summary>
    public static string NameList { get; } = string.Join(", ", All.Select(c => c.Name));
}
