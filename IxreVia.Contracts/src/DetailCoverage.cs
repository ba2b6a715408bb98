namespace IxreVia.Contracts;

/// <summary>
/// Detailed match-stat coverage rule for a season / group total: a row whose kilometres per 90
/// sits below the threshold for its line (outfield or goalkeeper) carries only partial detail
/// coverage, minutes unchanged.
/// </summary>
public static class DetailCoverage
{
    /// <summary>Outfield threshold, kilometres per 90.</summary>
    public const double OutfieldKmPerNinety = 8.0;

    /// <summary>A goalkeeper's far lower threshold, kilometres per 90.</summary>
    public const double GoalkeeperKmPerNinety = 3.5;

    /// <summary>
    /// True when a scope-row's kilometres per 90 falls short of that threshold. A null
    /// kilometres figure is not partial coverage.
    /// </summary>
    public static bool IsPartial(double? kmPerNinety, bool isGoalkeeper) =>
        kmPerNinety is { } km && km < (isGoalkeeper ? GoalkeeperKmPerNinety : OutfieldKmPerNinety);
}
