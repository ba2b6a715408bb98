/*
 * Fixes the positional order of a player's eight packed personality scores, naming each after its
 * Hidden property so a score's index can be matched to a property by name.
 */
using FMTools.Models.Attributes;

namespace FMDbApp.Services;

public static class LivePlayerLayout
{
    public const int PersonalityCount = 8;

    /// <summary>Positional order of the stored personality scores.</summary>
    public static readonly string[] PersonalityNames =
    [
        nameof(Hidden.Adaptability),
        nameof(Hidden.Ambition),
        nameof(Hidden.Loyalty),
        nameof(Hidden.Pressure),
        nameof(Hidden.Professionalism),
        nameof(Hidden.Sportsmanship),
        nameof(Hidden.Temperament),
        nameof(Hidden.Controversy),
    ];
}
