namespace FMTools.MatchEngine;

/// <summary>
/// How well a fitted weighting holds up, recorded with the weighting rather than beside it so that trust and
/// content always travel together.
/// </summary>
public sealed record MatchEngineSkillGrade(
    MatchEngineSkillTier Tier,
    double CareerCorrelation,
    double SeasonCorrelation,
    double Repeatability,
    int Seasons,
    int Careers);

/// <summary>
/// One position's metrics together with the trust record that stands behind them.
/// </summary>
public sealed record MatchEngineSkillProfile(
    string PositionKey,
    string FittedFamily,
    IReadOnlyList<AttributeScoringRule> Attributes,
    MatchEngineSkillGrade Grade)
{
    /// <summary>
    /// Computed once at construction. A with-expression copies this value unchanged, so a copy
    /// given different Attributes keeps the old sum.
    /// </summary>
    public double TotalWeight { get; } = Attributes.Sum(rule => rule.Weight);

    /// <summary>The same weighting as a plain scoring profile, for callers that do not need the trust record.</summary>
    public MatchEngineScoringProfile AsScoringProfile(string displayName)
        => new(PositionKey, displayName, Attributes, null);
}
