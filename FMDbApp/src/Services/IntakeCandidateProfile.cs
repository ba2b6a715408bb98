using IxreVia.Contracts.Import;
using FMDatabase;
using FMReader.Models;
using FMTools.Models.Attributes;
using FMTools.Projection;

namespace FMDbApp.Services;

/// <summary>
/// Returns a player freshly read from the exported save with whatever the user last committed for
/// it that can be put into the save: magic subjectives, determination, important matches,
/// personality, height and traits. This only maps the remembered values back onto the player's
/// fields for the sheet and the review list.
///
/// Magic subjectives, determination and important matches are Ints; personality is the player's
/// eight stored scores, Int as well.
/// </summary>
public static class IntakeCandidateProfile
{
    /// <summary>
    /// A null remembered change returns the same instance, not a copy. Otherwise the candidate
    /// passed in is left as read and the changes go onto a copy.
    /// </summary>
    public static FoundPlayer Overlay(FoundPlayer candidate, IntakeChange? remembered)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (remembered is null) return candidate;

        var copy = candidate.ShallowCopy();
        var magic = new Dictionary<AttributeType, int>();
        // Zero or negative remembered values count as unset, so the value read from the save
        // stays.
        if (remembered.Determination is { } determination && determination > 0)
            magic[AttributeType.Determination] = determination;
        if (remembered.ImportantMatches is { } importantMatches && importantMatches > 0)
            magic[AttributeType.ImportantMatches] = importantMatches;

        var attributes = PlayerAttributesFlattener.ApplyProjected(candidate.Attributes, magic);
        // Hidden must exist because ApplyPersonality writes each score into it.
        attributes.Hidden    ??= new Hidden();

        copy.Attributes = attributes;
        // Important matches goes both into the attribute set above and onto the player's own
        // field.
        if (remembered.ImportantMatches is { } rememberedImportantMatches && rememberedImportantMatches > 0)
            copy.ImportantMatches = rememberedImportantMatches;
        ApplyPersonality(copy, remembered.Personality);

        if (remembered.HeightCm is { } heightCm && heightCm > 0)
        {
            // A new Appearance is built rather than edited, so the candidate's own Appearance
            // object is not changed. For example, 183 gives a height of "183 cm".
            copy.Appearance = CopyWithHeight(candidate.Appearance, heightCm);
            copy.Height     = $"{heightCm} cm";
        }

        // Unlike the other values, zero is not skipped. A remembered zero mask is resolved like
        // any other.
        if (remembered.TraitMask is { } traitMask)
            copy.Traits = TraitNames.Resolve(BitConverter.GetBytes(traitMask));
        return copy;
    }

    /// <summary>The player's stored personality scores, in the order the intake packs them.</summary>
    static void ApplyPersonality(FoundPlayer player, IReadOnlyList<int>? personality)
    {
        if (personality is null) return;
        var hidden = player.Attributes.Hidden;
        // Scores beyond the eight names are ignored. A shorter list leaves the remaining scores as
        // read.
        for (var i = 0; i < personality.Count && i < LivePlayerLayout.PersonalityNames.Length; i++)
        {
            var score = personality[i];
            // A non-positive score keeps the read value.
            if (score <= 0) continue;
            // Each score is written to both the player and Hidden so that the sheet and the
            // attribute set agree.
            switch (LivePlayerLayout.PersonalityNames[i])
            {
                case "Adaptability":      player.Adaptability      = score; hidden.Adaptability      = score; break;
                case "Ambition":          player.Ambition          = score; hidden.Ambition          = score; break;
                case "Loyalty":           player.Loyalty           = score; hidden.Loyalty           = score; break;
                case "Pressure":          player.Pressure          = score; hidden.Pressure          = score; break;
                case "Professionalism":   player.Professionalism   = score; hidden.Professionalism   = score; break;
                case "Sportsmanship":     player.Sportsmanship     = score; hidden.Sportsmanship     = score; break;
                case "Temperament":       player.Temperament       = score; hidden.Temperament       = score; break;
                case "Controversy":       player.Controversy       = score; hidden.Controversy       = score; break;
            }
        }
    }

    static Appearance CopyWithHeight(Appearance source, int heightCm) => new()
    {
        AppearanceGenerated = source.AppearanceGenerated,
        Ethnicity           = source.Ethnicity,
        EyeColour           = source.EyeColour,
        FacialHairLength    = source.FacialHairLength,
        FacialHairColour    = source.FacialHairColour,
        FaceDetail          = source.FaceDetail,
        HairColour          = source.HairColour,
        HairColourGroup     = source.HairColourGroup,
        HairLength          = source.HairLength,
        SkinTone            = source.SkinTone,
        BodyType            = source.BodyType,
        HeightCm            = heightCm,
        WeightKg            = source.WeightKg,
        Flags               = source.Flags,
        PersonFlags         = source.PersonFlags,
    };
}
