using System.Globalization;

namespace IxreVia.Contracts;

/// <summary>
/// The game's season calendar: a season starts on 1 July and is labelled by its two years, "2025/26".
/// </summary>
public static class FmSeason
{
    /// <summary>The month a season starts in.</summary>
    public const int FirstMonth = 7;

    /// <summary>The year the season a date falls in started: 2026-03-01 is in the 2025 season.</summary>
    public static int StartYear(DateOnly date) => date.Month >= FirstMonth ? date.Year : date.Year - 1;

    /// <summary>The label of the season starting in <paramref name="startYear"/>: 2025 gives "2025/26".</summary>
    public static string LabelForStartYear(int startYear) =>
        string.Create(CultureInfo.InvariantCulture, $"{startYear:0000}/{(startYear + 1) % 100:00}");

    /// <summary>The label of the season a date falls in.</summary>
    public static string Label(DateOnly date) => LabelForStartYear(StartYear(date));

    /// <summary>
    /// The year of the youth intake a date looks towards: the intake at the end of the season, so a date
    /// from July on counts toward the following year.
    /// </summary>
    public static int IntakeYear(DateOnly date) => StartYear(date) + 1;
}
