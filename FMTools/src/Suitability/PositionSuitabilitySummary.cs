namespace FMTools.Suitability;

/// <summary>
/// One position's scoring: every role of both phases, best first, with the best of each phase and
/// the position's combined assignment score.
/// </summary>
public sealed record PositionSuitabilitySummary(
    string PositionTypeName,
    string DisplayName,
    PositionFamiliarity Familiarity,
    IReadOnlyList<SuitabilityResult> InPossession,
    IReadOnlyList<SuitabilityResult> OutOfPossession,
    SuitabilityResult? BestInPossession,
    SuitabilityResult? BestOutOfPossession,
    double AssignmentScore100,
    double WeakestPhaseScore100)
{
    /// <summary>The position's id, as on <see cref="SuitabilityResult.PositionId"/>.</summary>
    public string PositionId => PositionTypeName;

    public string PositionDisplayName => DisplayName;

    public IReadOnlyList<SuitabilityResult> InPossessionResults => InPossession;

    public IReadOnlyList<SuitabilityResult> OutOfPossessionResults => OutOfPossession;
}
