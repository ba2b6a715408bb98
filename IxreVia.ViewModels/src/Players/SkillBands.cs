/*
 * Maps a percentile to one of five skill bands using descending thresholds, and gives each band's
 * integer floor and display name.
 */
namespace IxreVia.ViewModels.Players;

public static class SkillBands
{
    public const double EliteFrom = 95;
    public const double StrongFrom = 80;
    public const double AverageFrom = 20;
    public const double BelowFrom = 5;

    /// <summary>
    /// Lists the bands that have a nonzero floor, highest first; Poor is left out.
    /// </summary>
    public static IReadOnlyList<SkillBand> Minimums { get; } =
        [SkillBand.Elite, SkillBand.Strong, SkillBand.Average, SkillBand.Below];

    /// <summary>
    /// The first threshold met wins, so 80 gives Strong and 4.9 gives Poor; NaN fails every
    /// comparison and also gives Poor.
    /// </summary>
    public static SkillBand Of(double percentile) => percentile switch
    {
        >= EliteFrom => SkillBand.Elite,
        >= StrongFrom => SkillBand.Strong,
        >= AverageFrom => SkillBand.Average,
        >= BelowFrom => SkillBand.Below,
        _ => SkillBand.Poor
    };

    /// <summary>
    /// These integers repeat the threshold constants above, so change both together.
    /// </summary>
    public static int Floor(SkillBand band) => band switch
    {
        SkillBand.Elite => 95,
        SkillBand.Strong => 80,
        SkillBand.Average => 20,
        SkillBand.Below => 5,
        _ => 0
    };

    public static string Name(SkillBand band) => band switch
    {
        SkillBand.Elite => "Elite",
        SkillBand.Strong => "Strong",
        SkillBand.Average => "Average",
        SkillBand.Below => "Below",
        _ => "Poor"
    };
}
