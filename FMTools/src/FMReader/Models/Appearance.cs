namespace FMReader.Models;

/// <summary>
/// A player's decoded appearance. Every value is null when the source did not hold it; the codes
/// are the save's (see the enums beside this type and FMDatabase's SaveAppearance, the same shape as ints).
/// </summary>
public sealed class Appearance {
    public Ethnicity? Ethnicity { get; init; }
    /// <summary>Stored only as an override; null means the default for the ethnicity.</summary>
    public HairColour? HairColour { get; init; }
    public HairLength? HairLength { get; init; }
    /// <summary>1..20, lightest to darkest. Stored only as an override, like HairColour.</summary>
    public int? SkinTone { get; init; }
    public BodyType? BodyType { get; init; }
    public int? HeightCm { get; init; }
    public int? WeightKg { get; init; }
    public long? Flags { get; init; }
    /// <summary>1 when the save's block holds the game's roll, 0 when it provably never rolled.</summary>
    public int? AppearanceGenerated { get; init; }
    public int? EyeColour { get; init; }
    public int? FacialHairLength { get; init; }
    public int? FacialHairColour { get; init; }
    public int? FaceDetail { get; init; }
    /// <summary>The native 1..18 group the game draws hair from.</summary>
    public int? HairColourGroup { get; init; }
    public long? PersonFlags { get; init; }

    /// <summary>True when nothing but flags was read.</summary>
    public bool IsEmpty =>
        Ethnicity == null && HairColour == null && HairLength == null &&
        SkinTone == null && BodyType == null && HeightCm == null &&
        WeightKg == null && Flags == null && EyeColour == null &&
        FacialHairLength == null && FacialHairColour == null && FaceDetail == null &&
        HairColourGroup == null;

    /// <summary>
    /// The stored hair colour, else the ethnicity's default: blond for northern Europeans and
    /// black for everyone else, as FMTools.Player's DisplayedHairColour reads an unset colour.
    /// </summary>
    public HairColour EffectiveHairColour =>
        HairColour ?? (Ethnicity == Models.Ethnicity.WhiteNorthernEuropean ? Models.HairColour.Blond : Models.HairColour.Black);

    /// <summary>The stored skin tone, else the ethnicity's typical tone; null without either.</summary>
    public int? EffectiveSkinTone =>
        SkinTone ?? (Ethnicity is { } ethnicity && DefaultSkinTone.TryGetValue(ethnicity, out var tone) ? tone : null);

    /// <summary>Typical 1..20 tone per ethnicity code, for a player whose save holds no override.</summary>
    private static readonly Dictionary<Ethnicity, int> DefaultSkinTone = new()
    {
        [Models.Ethnicity.WhiteNorthernEuropean] = 3,
        [Models.Ethnicity.WhiteMediterraneanHispanic] = 8,
        [Models.Ethnicity.NorthAfricanMiddleEastern] = 10,
        [Models.Ethnicity.BlackAfricanCaribbean] = 17,
        [Models.Ethnicity.AsianCentralSouthIndian] = 13,
        [Models.Ethnicity.AsianSouthEast] = 9,
        [Models.Ethnicity.AsianPacific] = 12,
        [Models.Ethnicity.AmericanIndian] = 11,
        [Models.Ethnicity.NativeAustralian] = 18,
        [Models.Ethnicity.AsianWhiteMixed] = 12,
        [Models.Ethnicity.AsianEast] = 5,
    };
}
