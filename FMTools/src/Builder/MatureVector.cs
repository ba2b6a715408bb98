using FMTools.Models;
using FMTools.Projection;
using FMTools.Suitability;

namespace FMTools.Builder;

/// <summary>
/// The attribute vector solved for a mature player, with the role score and
/// price it reaches, the target price, the levels of each attribute group,
/// and how the solve ended.
/// </summary>
public sealed record MatureVectorSolution(
    IReadOnlyDictionary<AttributeType, int> Attributes,
    double RoleScore20,
    double Price,
    double TargetPrice,
    double PrimaryLevel,
    double SecondaryLevel,
    double TertiaryLevel,
    double BackgroundLevel,
    MatureSolveStatus Status);

/// <summary>
/// What a mature player's attribute vector has to be solved for.
/// </summary>
public sealed record MatureVectorRequest
{
    /// <summary>
    /// The man's position.
    /// </summary>
    public required Position Position { get; init; }

    /// <summary>
    /// The attribute tiers of his role.
    /// </summary>
    public required RoleAttributeTiers Tiers { get; init; }

    /// <summary>
    /// The record the solve starts from.
    /// </summary>
    public required IReadOnlyDictionary<AttributeType, int> Baseline { get; init; }

    /// <summary>
    /// The price the result is aimed at.
    /// </summary>
    public required double TargetPrice { get; init; }

    /// <summary>
    /// The role score the result has to hold, on the role's own scale.
    /// </summary>
    public required double TargetRoleScore20 { get; init; }

    /// <summary>
    /// Per-attribute floors for this target. Empty when there are none.
    /// </summary>
    public IReadOnlyDictionary<AttributeType, int> Floors { get; init; } = new Dictionary<AttributeType, int>();

    /// <summary>
    /// Seed for the solve, when one is wanted.
    /// </summary>
    public int? Seed { get; init; }

    /// <summary>
    /// When the caller sets nothing, the spread stays at 1.0.
    /// </summary>
    public double Spread { get; init; } = 1.0;

    /// <summary>
    /// When the caller sets nothing, there is no profile.
    /// </summary>
    public SuitabilityScoringProfile? Profile { get; init; }
}
