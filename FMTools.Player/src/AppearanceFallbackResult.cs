/*
 * Immutable positional record bundling eye colour, facial hair, face detail and sampled appearance
 * fields.
 */
using FMReader.Models;
namespace FMTools.Player;
public sealed record AppearanceFallbackResult(EyeColour EyeColour, FacialHairLength FacialHairLength, HairColour FacialHairColour, FaceDetail FaceDetail, SampledAppearanceFields Sampled);
