/*
 * Builds the nine FM27 position profiles and the identity that labels them; MatchEngineProfiles
 * hands these out for edition 27 and above. Each rule pairs a raw attribute name with a weight,
 * and MatchEngineProfileScorer averages curve values over those weights, so only the ratios within
 * one list affect a score. Reading All first initializes Fm26MatchEngineProfiles, because three
 * entries come from its table.
 */
namespace FMTools.MatchEngine;

/// <summary>
/// FM27's structurally distinct match-engine profiles. CB/FB/WB/DM/CM/W are replaced;
/// GK, AM and ST deliberately reuse FM26's complete compatible profiles.
/// </summary>
public static class Fm27MatchEngineProfiles
{
    /// <summary>
    /// Every FM27 rule sets this, overriding AttributeScoringRule's Inferred default; no rule sets
    /// a curve, so each falls back to MatchEngineCurves.DefaultFor its attribute name.
    /// </summary>
    private const EvidenceConfidence Measured = EvidenceConfidence.Measured;

    private static List<MatchEngineScoringProfile> BuildAll()
    {
        // Ordinal keys make the lookups below case-sensitive. ToDictionary throws if FM26 has two
        // profiles with one key, and each indexer throws KeyNotFoundException if GK, AM or ST is
        // absent. The reused entries are the same record instances, not copies.
        var sharedPositions = Fm26MatchEngineProfiles.All.ToDictionary(
            profile => profile.PositionKey, StringComparer.Ordinal);
        return
        [
            sharedPositions["GK"],
            new("CB", "Central Defender", CentreBackRules()),
            new("FB", "Full Back", FullBackRules()),
            new("WB", "Wing Back", FullBackRules()),
            new("DM", "Defensive Midfielder", CentralMidfieldRules()),
            new("CM", "Central Midfielder", CentralMidfieldRules()),
            sharedPositions["AM"],
            new("W", "Winger", WingerRules()),
            sharedPositions["ST"],
        ];
    }

    /// <summary>
    /// Weights total 480, so the scorer needs at least 320 of it present, for example Tackling,
    /// Anticipation, Vision and Decisions together.
    /// </summary>
    private static List<AttributeScoringRule> CentreBackRules() =>
    [
        new("Tackling", 100, Confidence: Measured),
        new("Anticipation", 85, Confidence: Measured),
        new("Vision", 85, Confidence: Measured),
        new("Decisions", 50, Confidence: Measured), new("Passing", 50, Confidence: Measured), new("Marking", 20, Confidence: Measured),
        new("Positioning", 20, Confidence: Measured), new("Agility", 10, Confidence: Measured),
        new("Concentration", 10, Confidence: Measured), new("Bravery", 10, Confidence: Measured), new("Acceleration", 10, Confidence: Measured),
        new("Strength", 10, Confidence: Measured), new("JumpingReach", 10, Confidence: Measured), new("Heading", 5, Confidence: Measured),
        new("Pace", 5, Confidence: Measured),
    ];

    /// <summary>
    /// Shared by FB and WB, each getting its own list from a separate call; weights total 710,
    /// giving a present-weight threshold of about 473.3.
    /// </summary>
    private static List<AttributeScoringRule> FullBackRules() =>
    [
        new("Vision", 100, Confidence: Measured),
        new("Anticipation", 75, Confidence: Measured), new("Tackling", 70, Confidence: Measured),
        new("Crossing", 65, Confidence: Measured),
        new("JumpingReach", 55, Confidence: Measured), new("Dribbling", 50, Confidence: Measured), new("Acceleration", 40, Confidence: Measured),
        new("Consistency", 40, Confidence: Measured), new("Flair", 40, Confidence: Measured), new("Pace", 35, Confidence: Measured),
        new("Positioning", 20, Confidence: Measured), new("Heading", 20, Confidence: Measured), new("Agility", 20, Confidence: Measured), new("WorkRate", 20, Confidence: Measured),
        new("Strength", 20, Confidence: Measured), new("Passing", 10, Confidence: Measured), new("Technique", 10, Confidence: Measured), new("Concentration", 10, Confidence: Measured),
        new("Finishing", 5, Confidence: Measured), new("Decisions", 5, Confidence: Measured),
    ];

    /// <summary>
    /// Shared by DM and CM; weights total 355, so Vision, Tackling and Anticipation alone (210)
    /// fall short of the 236.7 threshold and score null.
    /// </summary>
    private static List<AttributeScoringRule> CentralMidfieldRules() =>
    [
        new("Vision", 100, Confidence: Measured),
        new("Tackling", 60, Confidence: Measured), new("Anticipation", 50, Confidence: Measured),
        new("Passing", 25, Confidence: Measured), new("Positioning", 25, Confidence: Measured),
        new("Acceleration", 20, Confidence: Measured), new("Consistency", 15, Confidence: Measured),
        new("Agility", 10, Confidence: Measured), new("Crossing", 10, Confidence: Measured), new("Bravery", 10, Confidence: Measured),
        new("Pace", 10, Confidence: Measured), new("Decisions", 10, Confidence: Measured),
        new("Dribbling", 5, Confidence: Measured), new("Concentration", 5, Confidence: Measured),
    ];

    private static List<AttributeScoringRule> WingerRules() =>
    [
        new("Consistency", 100, Confidence: Measured), new("Vision", 70, Confidence: Measured),
        new("Dribbling", 50, Confidence: Measured), new("Flair", 45, Confidence: Measured), new("Pressure", 40, Confidence: Measured),
        new("Finishing", 30, Confidence: Measured), new("Pace", 30, Confidence: Measured),
        new("Crossing", 25, Confidence: Measured), new("Stamina", 20, Confidence: Measured),
        new("Anticipation", 15, Confidence: Measured), new("Professionalism", 15, Confidence: Measured),
        new("Acceleration", 15, Confidence: Measured), new("Strength", 10, Confidence: Measured),
        new("Balance", 5, Confidence: Measured),
    ];

    /// <summary>
    /// Id renders as FM27-27.0.0-me-1.1.0.
    /// </summary>
    public static readonly MatchEngineModelIdentity Identity = new("FM27", "27.0.0", "1.1.0");
    /// <summary>The nine FM27 role models in stable table order.</summary>
    public static IReadOnlyList<MatchEngineScoringProfile> All { get; } = BuildAll();
}
