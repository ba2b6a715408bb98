using FMTools.Models;

namespace FMTools.MatchEngine;

/// <summary>
/// One raw match-ability attribute and its weight in a positional profile. Position is
/// context only and is always supplied by the caller.
/// </summary>
public sealed record AttributeScoringRule(
    string Attribute,
    double Weight,
    MatchEngineCurveType? Curve = null,
    EvidenceConfidence Confidence = EvidenceConfidence.Inferred)
{
    /// <summary>
    /// An explicit Curve wins; otherwise the curve is chosen from the attribute name.
    /// </summary>
    public MatchEngineCurveType CurveType => Curve ?? MatchEngineCurves.DefaultFor(Attribute);
}

/// <summary>
/// The replaceable weighted-curve scoring model for one raw position family. This
/// interface deliberately contains no player/club identity, age, fee, or wage labels.
/// Use <see cref="MatchEngineProfiles"/> to select a version-owned profile table.
/// </summary>
public sealed record MatchEngineScoringProfile(
    string PositionKey,
    string DisplayName,
    IReadOnlyList<AttributeScoringRule> Attributes,
    string? RequiredAttribute = null)
{
    /// <summary>
    /// This is computed once at construction, so a with-expression that replaces Attributes keeps
    /// the old total.
    /// </summary>
    public double TotalWeight { get; } = Attributes.Sum(rule => rule.Weight);
}

/// <summary>The complete identity of one scoring-model version.</summary>
public sealed record MatchEngineModelIdentity(
    string Game,
    string Patch,
    string Version)
{
    public string Id => $"{Game}-{Patch}-me-{Version}";
    public override string ToString() => Id;
}
