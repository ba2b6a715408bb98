using FMTools.Models;

namespace FMTools.Projection;

/// <summary>
/// The result of projecting a player's attributes forward by a horizon.
/// </summary>
public sealed class AttributeProjectionResult
{
    /// <summary>
    /// The projection mode that was actually used.
    /// </summary>
    public required ProjectionMode ModeUsed { get; init; }

    /// <summary>
    /// Required members must be set in the object initializer or construction will not compile;
    /// RoleUsed, Height, Ranges and ByModel may be left out.
    /// </summary>
    public required IReadOnlyDictionary<AttributeType, int> CurrentAttributes { get; init; }
    public required IReadOnlyDictionary<AttributeType, int> ProjectedAttributes { get; init; }
    public required IReadOnlyDictionary<AttributeType, int> AttributeDeltas { get; init; }
    public required double EstimatedGrowthBudget { get; init; }
    public required GrowthBand EstimatedGrowthBand { get; init; }
    public required ConfidenceLevel Confidence { get; init; }
    public required Position Position { get; init; }
    /// <summary>
    /// Not required, so a result built without it carries default(Role).
    /// </summary>
    public Role RoleUsed { get; init; }

    public required ProjectionHorizon Horizon { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>
    /// The height projection, or <see langword="null"/> if there is none.
    /// </summary>
    public HeightProjectionResult? Height { get; init; }

    /// <summary>
    /// The peak value range, if any.
    /// </summary>
    public PeakRanges? Ranges { get; init; }

    /// <summary>
    /// Whether this result came from a model rather than the simple heuristic.
    /// </summary>
    public bool ByModel { get; init; }
}

/// <summary>
/// A peak value range: the ability range plus a (Low, High) range per attribute.
/// </summary>
public sealed record PeakRanges(
    int AbilityLow,
    int AbilityHigh,
    IReadOnlyDictionary<AttributeType, (int Low, int High)> Attributes);
