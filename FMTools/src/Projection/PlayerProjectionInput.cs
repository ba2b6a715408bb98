using FMReader.Models;
using FMTools.Models;

namespace FMTools.Projection;

/// <summary>
/// Per-player facts for the attribute projection pipeline.
/// </summary>
public abstract class PlayerProjectionInput
{
    public required IReadOnlyDictionary<AttributeType, int> CurrentAttributes { get; init; }
    public required int Age { get; init; }
    public required Position Position { get; init; }
    public Role? Role { get; init; }
    /// <summary>
    /// This is 0 when not set, because it is not required.
    /// </summary>
    public int HeightCm { get; init; }
    /// <summary>
    /// The horizon is Peak unless the caller sets it.
    /// </summary>
    public ProjectionHorizon Horizon { get; init; } = ProjectionHorizon.Peak;
    public bool IsGeneratedPlayer { get; init; }
    public int GameEdition { get; init; }
}

/// <summary>
/// Owned-player input sourced from hidden attributes.
/// </summary>
public sealed class HiddenProjectionInput : PlayerProjectionInput
{
    public required int PotentialAbility { get; init; }
    public required int CurrentAbility { get; init; }
    /// <summary>
    /// The nullable hidden ratings let callers leave a value unknown. InjuryProneness is not
    /// nullable and defaults to 0.
    /// </summary>
    public int? Professionalism { get; init; }
    public int? Ambition { get; init; }
    public int InjuryProneness { get; init; }
    public int? Pressure { get; init; }
    public int? Temperament { get; init; }
    public int? Controversy { get; init; }
    public int? Adaptability { get; init; }
    public int? Versatility { get; init; }
    public int? CurrentReputation { get; init; }
    public int? PotentialAbilityMax { get; init; }
    public bool? PotentialAbilityIsRange { get; init; }
}
