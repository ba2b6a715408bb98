using FMReader.Models;

namespace FMTools.Player;

/// <summary>
/// The look a legend avatar is built from — the coarse appearance the game's portrait generator
/// takes: an ethnicity, one of the game's twenty skin-tone slots, hair colour and length, and eye
/// colour.
/// </summary>
/// <remarks>
/// Eye colour is FM's wider list, without the pure blue, hazel and pearl shades.
/// </remarks>
public sealed record LegendLook(
    Ethnicity Ethnicity,
    int SkinTone,
    HairColour HairColour,
    HairLength HairLength,
    EyeColour EyeColour)
{
    /// <summary>
    /// Builds the look from the names of its values, as text.
    /// </summary>
    /// <returns>Null when any value isn't one this build knows by name.</returns>
    public static LegendLook? Parse(string? ethnicity, int skinTone, string? hairColour, string? hairLength, string? eyeColour)
    {
        // Enum.TryParse also accepts numeric text such as "99". IsDefined turns away numbers with
        // no named value, and ethnicity is further held to codes 0 to 10.
        if (!Enum.TryParse<Ethnicity>(ethnicity, ignoreCase: true, out var parsedEthnicity)
            || !Enum.IsDefined(parsedEthnicity)
            || (int)parsedEthnicity is < 0 or > 10)
            return null;

        // The twenty skin-tone slots are numbered 1 to 20.
        if (skinTone is < 1 or > 20)
            return null;

        if (!Enum.TryParse<HairColour>(hairColour, ignoreCase: true, out var parsedHairColour) || !Enum.IsDefined(parsedHairColour))
            return null;

        // NoHair is refused: the look needs a hair length.
        if (!Enum.TryParse<HairLength>(hairLength, ignoreCase: true, out var parsedHairLength)
            || !Enum.IsDefined(parsedHairLength)
            || parsedHairLength == HairLength.NoHair)
            return null;

        // HazelGreen is refused along with Hazel.
        if (!Enum.TryParse<EyeColour>(eyeColour, ignoreCase: true, out var parsedEyeColour)
            || !Enum.IsDefined(parsedEyeColour)
            || parsedEyeColour is EyeColour.PureBlue or EyeColour.Hazel or EyeColour.HazelGreen or EyeColour.Pearl)
            return null;

        return new LegendLook(parsedEthnicity, skinTone, parsedHairColour, parsedHairLength, parsedEyeColour);
    }

    /// <summary>The cache key this look keeps under, so two avatars that reach for the same look share one file.</summary>
    public string CacheKey =>
        $"legend-{(int)Ethnicity}-{SkinTone}-{(int)HairColour}-{(int)HairLength}-{(int)EyeColour}";
}
