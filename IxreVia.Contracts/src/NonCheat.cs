namespace IxreVia.Contracts;

/// <summary>
/// The one list of what a CA 0-200 player would not see in his own attribute panel. Every surface that can show,
/// return or filter by an attribute value reads this class.
/// </summary>
public static class NonCheat
{
    /// <summary>The mental and character attributes a scout cannot grade.</summary>
    public static IReadOnlySet<string> HiddenAttributes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "Adaptability", "Ambition", "Consistency", "Controversy", "Dirtiness", "ImportantMatches",
        "InjuryProneness", "Loyalty", "Pressure", "Professionalism", "Sportsmanship", "Temperament", "Versatility",
    };

    /// <summary>The hidden attributes and the derived ratings a CA 0-200 player has no view of.</summary>
    public static IReadOnlySet<string> HiddenPlayerProperties { get; } = new HashSet<string>(
        HiddenAttributes.Concat([
            "CurrentAbility", "PotentialAbility", "StartingCurrentAbility", "GrowthLeft", "GrowthLeftPercentage",
            "TacticalAbility", "Reliability"]),
        StringComparer.Ordinal);

    /// <summary>Shown only as a band, never as a number.</summary>
    public static IReadOnlySet<string> BandedPlayerProperties { get; } =
        new HashSet<string>(["DevelopmentScore"], StringComparer.Ordinal);

    /// <summary>Whether a player property may be shown to the player at all.</summary>
    public static bool ShowsPlayerProperty(string property) => !HiddenPlayerProperties.Contains(property);

    /// <summary>Whether a player property may be filtered, sorted or charted by number — a banded property is not.</summary>
    public static bool FiltersPlayerProperty(string property) =>
        ShowsPlayerProperty(property) && !BandedPlayerProperties.Contains(property);

    /// <summary>Everything a CA 0-200 player has no view of in another club's staff member.</summary>
    public static IReadOnlySet<string> HiddenStaffProperties { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "CurrentAbility", "PotentialAbility", "Headroom", "ProjectedCa",
    };
}
