/*
 * Gives named constants to the known values of a person's nationality status byte, and turns those
 * values back into readable labels.
 */
namespace FMDatabase;

/// <summary>
/// The named values of a person's nationality status byte.
/// </summary>
public static class NationalityInfo
{
    /// <summary>
    /// Zero is the only constant below 80; every other known status lies between 80 and 90.
    /// </summary>
    public const byte NoInfo = 0;
    public const byte EligibleForNation = 80;
    public const byte HasPlayedForNation = 81;
    public const byte GainedCitizenshipButTreatedAsForeign = 82;
    public const byte RelativeBornInNation = 84;
    public const byte BornInNation = 85;
    public const byte NotEligibleForNation = 86;
    public const byte GainedCitizenshipThroughRelative = 87;
    public const byte GainedCitizenshipButNotEligibleYet = 88;
    public const byte GainedCitizenshipThroughRelativeNotEligibleYet = 90;

    /// <summary>
    /// Returns the label for one of the ten constants above. Any other byte gives null, including
    /// the gaps at 83 and 89 and every value from 1 to 79.
    /// </summary>
    public static string? Name(byte value) => value switch
    {
        NoInfo => "No info",
        EligibleForNation => "Eligible for nation",
        HasPlayedForNation => "Has played for nation",
        GainedCitizenshipButTreatedAsForeign => "Gained citizenship but treated as foreign",
        RelativeBornInNation => "Relative born in nation",
        BornInNation => "Born in nation",
        NotEligibleForNation => "Not eligible for nation",
        GainedCitizenshipThroughRelative => "Gained citizenship through relative",
        GainedCitizenshipButNotEligibleYet => "Gained citizenship but not eligible yet",
        GainedCitizenshipThroughRelativeNotEligibleYet => "Gained citizenship through relative, not eligible yet",
        _ => null,
    };
}
