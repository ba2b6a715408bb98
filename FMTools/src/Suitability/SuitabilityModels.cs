namespace FMTools.Suitability;

/// <summary>One attribute's effect on a tier's score.</summary>
public sealed record AttributeContribution(
    string AttributeName,
    string DisplayName,
    double Value,
    AttributeTier Tier);

/// <summary>
/// How one tier (primary / secondary / tertiary) contributed to a role/position score: its mean
/// attribute value, the weight it carried, how many attributes were counted, and which ones.
/// </summary>
public sealed record TierScoreBreakdown(
    AttributeTier Tier,
    double Mean,
    double AppliedWeight,
    int AttributesConsidered,
    int AttributesTotal,
    IReadOnlyList<AttributeContribution> Contributions);
