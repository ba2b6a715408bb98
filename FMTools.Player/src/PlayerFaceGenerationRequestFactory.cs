using FMReader.Models;
using FMExtraction;

namespace FMTools.Player;

/// <summary>
/// This builds prompt text, where unknowns become empty strings, and renderer values, where bad
/// records become null, from the same decoded appearance.
/// </summary>
public static class PlayerFaceGenerationRequestFactory
{
    public static FMExtraction.PlayerFaceGenerationRequest FromFoundPlayer(FoundPlayer player)
    {
        // A missing appearance is handled as an empty one. The prompt then carries no observed
        // hair colour, and the renderer path returns null.
        var appearance = player.Appearance ?? new Appearance();
        bool includeObservedFallback = !appearance.IsEmpty;
        // This is resolved once and shared by the eye-colour and facial-hair fields. Null leaves
        // both empty.
        var observedFacialHair = ResolveEyesAndFacialHair(player, appearance);

        // An age of 0 or less becomes null rather than "0".
        return new FMExtraction.PlayerFaceGenerationRequest
        {
            UniqueId = player.UniqueId,
            Gender = FormatGender(player.Gender),
            Age = player.Age > 0 ? player.Age : null,
            Nationality = FirstNonEmpty(player.Nation, player.NationName),
            Ethnicity = FormatEthnicity(appearance.Ethnicity),
            HairColour = ResolveHairColour(player, appearance) is { } resolvedHair
                ? FormatHairColour(resolvedHair)
                : includeObservedFallback
                    ? FormatHairColour(appearance.EffectiveHairColour)
                    : "",
            HairLength = FormatHairLength(appearance.HairLength),
            SkinToneHex = FormatSkinTone(appearance.EffectiveSkinTone),
            EyeColour = observedFacialHair?.Eye is { } observedEye
                ? FormatEyeColour(observedEye)
                : "",
            FacialHair = observedFacialHair is { } hair
                ? FormatFacialHair(hair.Length, hair.Colour, player.Gender)
                : "",
            BodyType = FormatBodyType(appearance.BodyType),
            Height = FormatHeight(appearance.HeightCm, player.Height),
            Weight = FormatWeight(appearance.WeightKg),
        };
    }

    /// <summary>
    /// At or above <see cref="HeavyWeightPromptThresholdKg"/> kg, include the stored weight in
    /// the prompt; lighter players omit weight so generation stays height-led.
    /// </summary>
    public const int HeavyWeightPromptThresholdKg = 95;

    /// <summary>
    /// First <c>Skin_tone</c> code the applicator renders as a dark tone.
    /// </summary>
    public const int DarkSkinFromCode = 14;

    private const long FullPersonFlag = 0x8;
    private const long HairEditedFlag = 0x800;
    /// <summary>
    /// Ids at or above this count as career-created when HairEdited has no full-person flags.
    /// </summary>
    private const long CareerCreatedUidFloor = 2_002_000_000L;

    /// <summary>
    /// The applicator's English descriptor for each skin-tone colour of <c>Skin_tone.csv</c>.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SkinToneWordsByHex =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#FBEBDE"] = "very fair, pale skin",
            ["#F5D1BB"] = "fair skin with a pink undertone",
            ["#E8CAAE"] = "fair skin",
            ["#E4C2A4"] = "light skin",
            ["#DEBBA0"] = "light skin with a warm undertone",
            ["#DAAD96"] = "light skin with a rosy undertone",
            ["#DBB48D"] = "light golden skin",
            ["#E0AB7E"] = "lightly tanned golden skin",
            ["#D9A26E"] = "tanned golden-brown skin",
            ["#C49B80"] = "light olive skin",
            ["#C38D67"] = "medium tan skin",
            ["#C08C6E"] = "medium olive-brown skin",
            ["#B2764F"] = "medium brown, caramel skin",
            ["#9F634A"] = "medium-dark brown skin",
            ["#955441"] = "brown skin",
            ["#864635"] = "rich brown skin",
            ["#783F2E"] = "dark brown skin",
            ["#723D2F"] = "deep dark brown skin",
            ["#6B3B2D"] = "very dark brown skin",
            ["#5B2D1F"] = "very dark, deep brown-black skin",
        };

    /// <summary>
    /// The skin-tone code 1..20 (lightest to darkest) to its <c>Skin_tone.csv</c> hex colour.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> SkinToneHexByCode =
        new Dictionary<int, string>
        {
            [1] = "#FBEBDE", [2] = "#F5D1BB", [3] = "#E8CAAE", [4] = "#E4C2A4", [5] = "#DEBBA0",
            [6] = "#DAAD96", [7] = "#DBB48D", [8] = "#E0AB7E", [9] = "#D9A26E", [10] = "#C49B80",
            [11] = "#C38D67", [12] = "#C08C6E", [13] = "#B2764F", [14] = "#9F634A", [15] = "#955441",
            [16] = "#864635", [17] = "#783F2E", [18] = "#723D2F", [19] = "#6B3B2D", [20] = "#5B2D1F",
        };

    /// <summary>The applicator's English descriptor for a skin-tone colour string ("#C49B80"),
    /// or <c>null</c> for an unknown colour.</summary>
    public static string? DescribeSkinTone(string? skinToneHex) =>
        SkinToneWordsByHex.TryGetValue(skinToneHex?.Trim() ?? "", out var words) ? words : null;

    /// <summary>True when the colour is one the applicator renders as a dark tone.</summary>
    public static bool IsDarkSkinTone(string? skinToneHex) =>
        SkinToneHexByCode.Any(entry =>
            entry.Key >= DarkSkinFromCode &&
            string.Equals(entry.Value, skinToneHex?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Appearance <c>HAIR_COLOUR</c> group (0..18) to the colour the applicator draws it as.
    /// </summary>
    private static readonly HairColour[] HairColourByGroup =
    {
        HairColour.Black,      //  0
        HairColour.LightBlond, //  1
        HairColour.LightBrown, //  2
        HairColour.Blond,      //  3
        HairColour.Red,        //  4
        HairColour.Black,      //  5
        HairColour.Grey,       //  6
        HairColour.Brown,      //  7
        HairColour.Brown,      //  8
        HairColour.LightBrown, //  9
        HairColour.LightBrown, // 10
        HairColour.Blond,      // 11
        HairColour.Blond,      // 12
        HairColour.Red,        // 13
        HairColour.Red,        // 14
        HairColour.Black,      // 15
        HairColour.Black,      // 16
        HairColour.Grey,       // 17
        HairColour.Grey,       // 18
    };

    /// <summary>
    /// Colours other than the two-word ones use the lowercased enum name.
    /// </summary>
    private static string? FormatEyeColour(EyeColour eye) => eye switch
    {
        EyeColour.LightBlue => "light blue",
        EyeColour.LightGreen => "light green",
        _ => eye.ToString().ToLowerInvariant(),
    };

    private static string FormatFacialHair(FacialHairLength length, HairColour colour, Gender gender)
    {
        // For women the facial-hair text is always "none", whatever length is stored.
        if (gender == Gender.Female) return "none";
        // Bare is checked before the colour is formatted, so a clean-shaven player's colour is
        // never spoken.
        if (length == FacialHairLength.Bare) return "clean-shaven";
        var colourText = FormatHairColour(colour);
        return length switch
        {
            FacialHairLength.Stubble => colourText + " stubble",
            FacialHairLength.Medium => $"short {colourText} beard",
            _ => $"full {colourText} beard",
        };
    }

    private static string FormatGender(Gender gender) => gender switch
    {
        Gender.Male => "male",
        Gender.Female => "female",
        _ => "",
    };

    private static string FormatEthnicity(Ethnicity? ethnicity) => ethnicity switch
    {
        Ethnicity.WhiteNorthernEuropean => "northern european",
        Ethnicity.WhiteMediterraneanHispanic => "mediterranean/hispanic",
        Ethnicity.NorthAfricanMiddleEastern => "north african/middle eastern",
        Ethnicity.BlackAfricanCaribbean => "african/caribbean",
        Ethnicity.AsianCentralSouthIndian => "asian",
        Ethnicity.AsianSouthEast => "south east asian",
        Ethnicity.AsianPacific => "pacific islander",
        Ethnicity.AmericanIndian => "native american",
        Ethnicity.NativeAustralian => "native australian",
        Ethnicity.AsianWhiteMixed => "mixed race",
        Ethnicity.AsianEast => "east asian",
        _ => "",
    };

    /// <summary>
    /// The colour word the prompt speaks for a hair colour.
    /// </summary>
    private static string? FormatHairColour(HairColour hairColour) => hairColour switch
    {
        HairColour.LightBlond => "light blond",
        HairColour.LightBrown => "light brown",
        _ => hairColour.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Bald is still spoken here, though ResolveForFace refuses it.
    /// </summary>
    private static string FormatHairLength(HairLength? hairLength) => hairLength?.ToString().ToLowerInvariant() ?? "";

    /// <summary>
    /// This takes a code 1..20 and gives its hex. A missing or out-of-range code gives "".
    /// </summary>
    private static string FormatSkinTone(int? skinTone) =>
        skinTone is { } code && SkinToneHexByCode.TryGetValue(code, out var hex) ? hex : "";

    /// <summary>
    /// Maps the player's build onto FM's build label, from "ectomorph" through
    /// "ecto-mesomorph", "mesomorph" and "meso-endomorph" to "endomorph".
    /// </summary>
    private static string FormatBodyType(BodyType? bodyType) => bodyType switch
    {
        BodyType.Ectomorph => "ectomorph",
        BodyType.EctoMesomorph => "ecto-mesomorph",
        BodyType.Mesomorph => "mesomorph",
        BodyType.MesoEndomorph => "meso-endomorph",
        BodyType.Endomorph => "endomorph",
        _ => "",
    };

    /// <summary>
    /// The stored centimetres win when positive. Otherwise the fallback text is trimmed and
    /// suffixed, so "183 " becomes "183cm" and "183CM" stays as it is.
    /// </summary>
    private static string FormatHeight(int? heightCm, string? fallback)
    {
        if (heightCm is > 0)
            return $"{heightCm.Value}cm";

        if (string.IsNullOrWhiteSpace(fallback))
            return "";

        var trimmed = fallback.Trim();
        return trimmed.EndsWith("cm", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : trimmed + "cm";
    }

    private static string FormatWeight(int? weightKg)
    {
        // The threshold is inclusive: 95 gives "95kg", 94 gives "".
        if (weightKg is not { } kg || kg < HeavyWeightPromptThresholdKg)
            return "";
        return $"{kg}kg";
    }

    /// <summary>
    /// This returns the first non-blank value, trimmed, or "" when all are blank or null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Resolves the decoded appearance into the integer values the face renderer takes.
    /// Returns <c>null</c> when the record is empty, has no unique id, or its ethnicity,
    /// skin tone or hair length is missing or outside the renderer's range.
    /// </summary>
    public static LocalFaceAppearance? ResolveForFace(FoundPlayer player)
    {
        // An empty record or a blank id is refused before any range check.
        ArgumentNullException.ThrowIfNull(player);
        var appearance = player.Appearance ?? new Appearance();
        if (appearance.IsEmpty || string.IsNullOrWhiteSpace(player.UniqueId))
            return null;

        // Only ethnicity values 0..10 pass.
        if (appearance.Ethnicity is not { } ethnicity ||
            (int)ethnicity is < 0 or > 10)
            return null;

        // The applicator's skin-tone wire range is 1..20; an out-of-range code is refused
        // outright, never coerced onto the grid.
        if (appearance.EffectiveSkinTone is not { } skinTone ||
            skinTone is < 1 or > 20)
            return null;

        // A missing or bald hair length is refused.
        if (appearance.HairLength is not { } hairLength || hairLength == HairLength.Bald)
            return null;

        var facialHair = ResolveEyesAndFacialHair(player, appearance);
        // Without a usable group or numeric id, this falls back to EffectiveHairColour.
        var hair = ResolveHairColour(player, appearance) ?? appearance.EffectiveHairColour;
        bool isFemale = player.Gender == Gender.Female;

        // A female's facial-hair length is forced to 0. A negative HolderOrdinal is clamped to 0.
        return new LocalFaceAppearance(
            UniqueId: player.UniqueId,
            Age: player.Age,
            Ethnicity: (int)ethnicity,
            SkinTone: skinTone,
            HairColour: (int)hair,
            HairLength: (int)hairLength,
            FacialHairLength: isFemale ? 0 : (int)(facialHair?.Length ?? FacialHairLength.Bare),
            FacialHairColour: (int)(facialHair?.Colour ?? hair),
            EyeColour: (int)(facialHair?.Eye ?? EyeColour.Brown),
            BodyType: (int)(appearance.BodyType ?? BodyType.Mesomorph),
            IsFemale: isFemale,
            SquadOrdinal: Math.Max(player.HolderOrdinal, 0));
    }

    /// <summary>
    /// Like <see cref="ResolveForFace(FoundPlayer)"/>, but takes ethnicity, skin tone, hair and
    /// eye colour from the given look. Without a look this is the plain resolution; without a
    /// unique id it is <c>null</c>.
    /// </summary>
    public static LocalFaceAppearance? ResolveForFace(FoundPlayer player, LegendLook? legend)
    {
        ArgumentNullException.ThrowIfNull(player);
        // With a look, none of the empty, range or bald checks run, and the look's values are
        // passed unchecked.
        if (legend is null)
            return ResolveForFace(player);
        if (string.IsNullOrWhiteSpace(player.UniqueId))
            return null;

        var appearance = player.Appearance ?? new Appearance();
        // An empty appearance gives no facial hair, so a male renders bare. The facial-hair colour
        // always follows the look's hair colour.
        var facialHair = appearance.IsEmpty ? null : ResolveEyesAndFacialHair(player, appearance);
        bool isFemale = player.Gender == Gender.Female;
        return new LocalFaceAppearance(
            UniqueId: player.UniqueId,
            Age: player.Age,
            Ethnicity: (int)legend.Ethnicity,
            SkinTone: legend.SkinTone,
            HairColour: (int)legend.HairColour,
            HairLength: (int)legend.HairLength,
            FacialHairLength: isFemale ? 0 : (int)(facialHair?.Length ?? FacialHairLength.Bare),
            FacialHairColour: (int)legend.HairColour,
            EyeColour: (int)legend.EyeColour,
            BodyType: (int)(appearance.BodyType ?? BodyType.Mesomorph),
            IsFemale: isFemale,
            SquadOrdinal: Math.Max(player.HolderOrdinal, 0));
    }

    private static (EyeColour Eye, FacialHairLength Length, HairColour Colour)? ResolveEyesAndFacialHair(
        FoundPlayer player,
        Appearance appearance)
    {
        // A non-numeric unique id gives null. The prompt then leaves eye colour and facial hair
        // empty, and the renderer falls back to bare, brown eyes and the hair colour.
        if (!long.TryParse(player.UniqueId, out var uniqueId))
            return null;

        // Stored eye and facial-hair values are used only when AppearanceGenerated is 1 and all
        // three are present. They are cast to the enums without a range check.
        if (appearance.AppearanceGenerated == 1 &&
            appearance.EyeColour is { } rawEye &&
            appearance.FacialHairLength is { } rawLength &&
            appearance.FacialHairColour is { } rawColour)
        {
            var stored = (HairColour)rawColour;
            return ((EyeColour)rawEye, (FacialHairLength)rawLength,
                DisplayedFacialHairColour(
                    stored,
                    player.Age,
                    uniqueId,
                    appearance.Ethnicity,
                    HairEdited(appearance.PersonFlags, appearance.HairColour, uniqueId)));
        }

        // The sampler is reached only with a positive age.
        if (player.Age <= 0)
            return null;

        var fallback = AppearanceFallbackSampler.Sample(new AppearanceFallbackRequest
        {
            UniqueId = uniqueId,
            Age = player.Age,
            HairColour = appearance.EffectiveHairColour,
            HairLength = appearance.HairLength ?? HairLength.Short,
            Ethnicity = appearance.Ethnicity,
            SkinTone = appearance.SkinTone is { } skinToneCode ? skinToneCode - 1 : null,
            IsFemale = player.Gender == Gender.Female,
            KnownFacialHairLength = appearance.FacialHairLength is { } knownLength
                ? (FacialHairLength)knownLength
                : null,
            HeightCm = appearance.HeightCm,
            WeightKg = appearance.WeightKg,
        });

        // A known hair-colour group gives the likeliest eye and facial-hair colour for that hair.
        if (appearance.HairColourGroup is { } hairGroup and >= 1 and <= 18)
        {
            // Group 0 fails the 1..18 test and gets the sampler's eye colour. Even with a known
            // group, facial-hair length still comes from the sampler.
            return (FmAppearanceColours.LikeliestEyeColour(hairGroup),
                fallback.FacialHairLength,
                DisplayedFacialHairColour(
                    FmAppearanceColours.LikeliestFacialHairColour(hairGroup),
                    player.Age,
                    uniqueId,
                    appearance.Ethnicity,
                    HairEdited(appearance.PersonFlags, appearance.HairColour, uniqueId)));
        }

        // The sampler's facial-hair colour is returned without the grey adjustment applied to the
        // other two paths.
        return (fallback.EyeColour, fallback.FacialHairLength, fallback.FacialHairColour);
    }

    private static HairColour? ResolveHairColour(FoundPlayer player, Appearance appearance)
    {
        if (appearance.HairColourGroup is not { } group ||
            !long.TryParse(player.UniqueId, out var uniqueId))
            return null;

        return DisplayedHairColour(
            group,
            player.Age,
            uniqueId,
            appearance.Ethnicity,
            HairEdited(appearance.PersonFlags, appearance.HairColour, uniqueId));
    }

    /// <summary>
    /// Whether the player's hair was edited. A full-person record answers from its
    /// <c>PersonFlags</c>; otherwise a stored hair colour on a career-created id counts as edited.
    /// </summary>
    public static bool HairEdited(long? personFlags, HairColour? storedHairColour, long uniqueId)
    {
        // On a full-person record (bit 0x8) only bit 0x800 decides, and the stored colour is
        // ignored. Otherwise a stored colour counts as edited only on ids of 2_002_000_000 or
        // more.
        if (personFlags is { } flags && (flags & FullPersonFlag) != 0)
            return (flags & HairEditedFlag) != 0;
        return storedHairColour != null && uniqueId >= CareerCreatedUidFloor;
    }

    /// <summary>
    /// Appearance <c>HAIR_COLOUR</c> group (0..18) to the colour the applicator draws.
    /// Null for groups outside that range. Groups 6, 17 and 18 read as grey once the hair is
    /// edited, the age is unknown or the player is past a per-player age; otherwise they, like
    /// group 0, read as blond for northern Europeans and black for everyone else.
    /// </summary>
    public static HairColour? DisplayedHairColour(
        int group,
        int age,
        long uniqueId,
        Ethnicity? ethnicity,
        bool hairEdited)
    {
        // A group outside 0..18 gives null. Callers then use EffectiveHairColour, or an empty
        // prompt value for an empty record.
        if (group is < 0 or >= 19) return null;
        bool stoneHead = group == 6 || group is 17 or 18;
        if (group != 0 && !stoneHead)
            return HairColourByGroup[group];
        // The grey threshold is 30 + uniqueId % 15, so 30..44 for non-negative ids. For example,
        // id 2_002_000_007 gives 30 + 2 = 32. Groups 6, 17 and 18 also turn grey when the age is 0
        // or less. Group 0 never turns grey.
        return stoneHead && (hairEdited || age <= 0 || age >= 30 + (int)(uniqueId % 15))
            ? HairColour.Grey
            : ethnicity == Ethnicity.WhiteNorthernEuropean
                ? HairColour.Blond
                : HairColour.Black;
    }

    /// <summary>
    /// The facial-hair colour a photo shows. A stored grey on an unedited player below a
    /// per-player age reads as blond for northern Europeans and black for everyone else;
    /// every other colour is shown as stored.
    /// </summary>
    public static HairColour DisplayedFacialHairColour(
        HairColour stored,
        int age,
        long uniqueId,
        Ethnicity? ethnicity,
        bool hairEdited)
    {
        // An edited player always keeps the stored colour, grey included.
        if (stored != HairColour.Grey || hairEdited)
            return stored;
        // This must stay the same formula as in DisplayedHairColour so that beard and hair go grey
        // at the same age. Unlike there, an age of 0 or less falls below the threshold, so a
        // stored grey becomes blond or black.
        int graceAge = 30 + (int)(uniqueId % 15);
        if (age >= graceAge) return stored;
        return ethnicity == Ethnicity.WhiteNorthernEuropean
            ? HairColour.Blond
            : HairColour.Black;
    }
}
