/*
 * Carries the outcome of one player build as an init-only record: youth and mature attribute
 * values, per-attribute rows, ability figures, role and match engine scores, the solve status, and
 * text notes and warnings. Members marked required must be set in the object initializer, while
 * the nullable ones may be omitted and then stay null.
 */
using FMTools.Projection;
using FMTools.Suitability;

namespace FMTools.Builder;

public sealed record PlayerBuildResult
{
    public required IReadOnlyDictionary<AttributeType, int> YouthAttributes { get; init; }
    public required IReadOnlyDictionary<AttributeType, int> MatureAttributes { get; init; }
    public required IReadOnlyList<BuiltAttributeRow> Rows { get; init; }
    public required int CurrentAbility { get; init; }
    public LegendMaturity? Maturity { get; init; }
    public required int StartingAbility { get; init; }
    public required int PotentialAbility { get; init; }
    public required double TargetRoleScore100 { get; init; }
    public required double MatureRoleScore100 { get; init; }
    public double? MatureRoleScoreAtHisFamiliarity100 { get; init; }
    public FamiliarityBand? FamiliarityBand { get; init; }
    public required double YouthRoleScore100 { get; init; }
    /// <summary>
    /// The target match engine score is a double, while the mature and youth match engine scores
    /// are whole numbers.
    /// </summary>
    public double? TargetMatchEngineScore100 { get; init; }
    public int? MatureMatchEngineScore100 { get; init; }
    public int? YouthMatchEngineScore100 { get; init; }
    public required double ProjectedRoleScore100 { get; init; }
    public required int ProjectedAbility { get; init; }
    public required MatureSolveStatus Status { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
}
