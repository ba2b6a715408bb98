using System.Text.RegularExpressions;
using IxreVia.Contracts.Staff;
using FMScoring;

namespace FMDbApp.Components;

/// <summary>
/// Presentation helpers shared by the staff views: CA band classes and personality
/// labels. An unknown CA gets the no-data class.
/// </summary>
static class StaffStyles
{
    const int NeutralLeadership = 10;
    const int AdultAge = 30;

    /// <summary>
    /// Bands are 150+, 110–149, 80–109 and below 80. For example, 109 is mid and 110 is high. A
    /// null value gets the no-data class.
    /// </summary>
    public static string RoleCaClass(int? value) => value switch
    {
        null => "fm-score-none",
        >= 150 => "fm-attr-good",
        >= 110 => "fm-attr-high",
        >= 80 => "fm-attr-mid",
        _ => "fm-attr-low"
    };

    /// <summary>
    /// Boxed overload; anything that is not an int is treated as unknown.
    /// </summary>
    public static string RoleCaClass(object? value) => RoleCaClass(value as int?);

    /// <summary>
    /// Uses the SquadFit rules with neutral leadership and an adult age; null when any
    /// personality attribute is unknown.
    /// </summary>
    public static string? PersonalityLabel(StaffRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // All seven attributes must be present. Determination is a double, rounded half away from
        // zero, so 12.5 becomes 13.
        return row is
        {
            Ambition: int ambition, Loyalty: int loyalty, Pressure: int pressure,
            Professionalism: int professionalism, Sportsmanship: int sportsmanship,
            Temperament: int temperament, Determination: double determination
        }
            ? PersonalityLabel(ambition, loyalty, pressure, professionalism, sportsmanship, temperament,
                (int)Math.Round(determination, MidpointRounding.AwayFromZero))
            : null;
    }

    /// <summary>
    /// Adds a space only where a lowercase letter meets an uppercase one, so "SomeName" reads "Some
    /// Name". Runs of capitals or digits are not split.
    /// </summary>
    public static string? PersonalityLabel(int ambition, int loyalty, int pressure, int professionalism, int sportsmanship, int temperament, int determination) =>
        Regex.Replace(SquadFit.TypeOf(ambition, loyalty, pressure, professionalism, sportsmanship, temperament, determination,
            NeutralLeadership, AdultAge, false).ToString(), "(?<=[a-z])(?=[A-Z])", " ");
}
