namespace FMExtraction;

/// <summary>
/// Optional face ageing: render the portrait at a different age than the player's current one.
/// </summary>
public sealed class FaceAgeing
{
    /// <summary>
    /// No check ties the two ages together: toAge below fromAge is accepted and gives negative
    /// Years, and equal ages give zero. For example, 25 to 35 gives Years of 10.
    /// </summary>
    public FaceAgeing(int fromAge, int toAge, FaceAgeingChange change, bool greying = false)
    {
        FromAge = fromAge;
        ToAge = toAge;
        Change = change;
        Greying = greying;
    }

    public int FromAge { get; }
    public int ToAge { get; }
    public FaceAgeingChange Change { get; }
    public bool Greying { get; }

    /// <summary>The years the face should gain (positive) / lose (negative).</summary>
    public int Years => ToAge - FromAge;
}

public sealed class PlayerFaceGenerationRequest
{
    /// <summary>
    /// Text traits default to empty strings, so an unset one reads as "" and never as null.
    /// </summary>
    public string UniqueId { get; set; } = "";
    public string Gender { get; set; } = "";
    public string Nationality { get; set; } = "";
    public string Ethnicity { get; set; } = "";
    public string HairColour { get; set; } = "";
    public string HairLength { get; set; } = "";
    public string SkinToneHex { get; set; } = "";
    public string EyeColour { get; set; } = "";
    public string FacialHair { get; set; } = "";
    public string BodyType { get; set; } = "";
    public string Height { get; set; } = "";
    public string Weight { get; set; } = "";

    public int? Age { get; set; }

    public string? AdditionalAppearanceDescription { get; set; }

    /// <summary>
    /// Distinguishes variants of the same player (0 = canonical/original).
    /// </summary>
    public int SeedVariant { get; set; }

    public FaceAgeing? Ageing { get; set; }
}
