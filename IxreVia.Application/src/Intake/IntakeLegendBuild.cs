using FMTools.Builder;

namespace IxreVia.Application.Intake;

public readonly record struct MaturityChoice(LegendMaturity? Value, string Label);

/// <summary>
/// A materialized legend build: attributes, resolved position ratings, and the personality vector.
/// </summary>
public sealed record IntakeLegendBuild(
    LegendTemplate Template, BuildPositionOption Position, MaturityChoice Maturity,
    LegendBuildResult Result, Dictionary<string, int> Attributes,
    Dictionary<string, int> Positions, int[] Personality,
    int? HeightCm, ulong TraitMask, int NationId, List<string> Details)
{
    /// <summary>
    /// A nation id of zero or below becomes null, so the identity then carries no nation.
    /// </summary>
    public PlayerIdentity Identity => new(HeightCm, TraitMask, NationId > 0 ? NationId : null);
}
