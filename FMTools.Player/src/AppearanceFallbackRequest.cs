/*
 * Immutable input record for an appearance fallback. The required init members fix the id, age and
 * hair, while the nullable members may be left unset.
 */
using FMReader.Models;
namespace FMTools.Player;
public sealed record AppearanceFallbackRequest
{
    public required long UniqueId { get; init; }
    public required int Age { get; init; }
    public required HairColour HairColour { get; init; }
    public required HairLength HairLength { get; init; }
    public Ethnicity? Ethnicity { get; init; }
    public int? SkinTone { get; init; }
    /// <summary>
    /// Not required, so it stays false unless set.
    /// </summary>
    public bool IsFemale { get; init; }

    /// <summary>Target height in centimetres.</summary>
    public int? HeightCm { get; init; }

    /// <summary>Target weight in kilograms.</summary>
    public int? WeightKg { get; init; }

    /// <summary>Known eye colour; null means unknown.</summary>
    public EyeColour? KnownEyeColour { get; init; }
    /// <summary>
    /// Optional known facial hair values, null when not set.
    /// </summary>
    public FacialHairLength? KnownFacialHairLength { get; init; }
    public HairColour? KnownFacialHairColour { get; init; }
}
