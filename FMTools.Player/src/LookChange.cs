using System.Globalization;

using FMReader.Models;

namespace FMTools.Player;

/// <summary>A hair or facial-hair change a legend gets along the way.</summary>
public enum LookChangeKind
{
    /// <summary>Cut or grown out to a different length — <see cref="LookChange.From"/> and <see cref="LookChange.To"/> are <see cref="HairLength"/> codes.</summary>
    HairLength,

    /// <summary>Grown out, trimmed or shaved — codes of <see cref="LocalFaceAppearance.FacialHairLength"/> (0 none, 1 stubble, 2 a short beard, 3 a full beard).</summary>
    FacialHair,

    /// <summary>A dye job or a wash-out — codes of <see cref="HairColour"/>.</summary>
    HairColour,
}

/// <summary>One thing that happens to a legend's hair partway through their career, shown as a timeline.</summary>
public sealed record LookChange(int Age, LookChangeKind Kind, int From, int To)
{
    /// <summary>Whether this change leaves the look different.</summary>
    public bool IsVisible => From != To;

    /// <summary>Its wording, for the timeline — "grew out his facial hair to a full beard at 32".</summary>
    public string Describe() => $"{What()} at {Age.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The order of the facial-hair arms matters: from none to 1 reads as stubble before the
    /// general growing wording applies.
    /// </summary>
    private string What() => Kind switch
    {
        LookChangeKind.HairLength => To > From ? "grew his hair " + LengthName(To) : "cut his hair " + LengthName(To),
        LookChangeKind.FacialHair => (From, To) switch
        {
            (0, 1) => "grew stubble",
            (0, _) => "grew " + BeardName(To),
            (_, 0) => "shaved off his facial hair",
            _ => To > From ? "grew out his facial hair to " + BeardName(To) : "trimmed his beard to " + BeardName(To),
        },
        LookChangeKind.HairColour => $"went from {ColourName(From)} to {ColourName(To)} hair",
        _ => "changed his look",
    };

    /// <summary>
    /// Only codes 1 to 3 have wording. Any other code adds nothing after "cut his hair" or "grew
    /// his hair".
    /// </summary>
    private static string LengthName(int code) => code switch
    {
        1 => "short",
        2 => "to medium length",
        3 => "long",
        _ => "",
    };

    /// <summary>
    /// Any code but 1 or 2 reads as a full beard.
    /// </summary>
    private static string BeardName(int code) => code switch
    {
        1 => "stubble",
        2 => "a short beard",
        _ => "a full beard",
    };

    /// <summary>
    /// Colours without a name here read as "other".
    /// </summary>
    private static string ColourName(int code) => (HairColour)code switch
    {
        HairColour.Black => "black",
        HairColour.Blond => "blond",
        HairColour.Brown => "brown",
        HairColour.Grey => "grey",
        HairColour.LightBlond => "light blond",
        HairColour.LightBrown => "light brown",
        HairColour.Red => "red",
        _ => "other",
    };
}
