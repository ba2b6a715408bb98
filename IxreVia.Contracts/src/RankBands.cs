namespace IxreVia.Contracts;

/// <summary>
/// The Development column's four bands: a presentation over a number that is never shown.
/// </summary>
public static class DevelopmentBands
{
    public const int ExcellentFrom = 14;
    public const int GoodFrom = 12;
    public const int AverageFrom = 10;

    public const string Explanation =
        "How well his personality supports developing towards his potential, in four bands of our own score: Excellent (about the top tenth of players), Good, Average and Poor.";

    /// <summary>
    /// Arms are tried top down, so 13.9 reads Good; NaN matches no relational arm and reads Poor.
    /// </summary>
    public static string For(double score) => score switch
    {
        >= ExcellentFrom => "Excellent",
        >= GoodFrom => "Good",
        >= AverageFrom => "Average",
        _ => "Poor",
    };
}

/// <summary>
/// The staff rank's five named bands, with their cut-offs.
/// </summary>
public static class StaffRankBands
{
    /// <summary>
    /// Cut-offs are inclusive lower bounds: 90 is Top 10%, 89.9 is Top 25%.
    /// </summary>
    public static string For(double rank) => rank switch
    {
        >= 90 => "Top 10%",
        >= 75 => "Top 25%",
        >= 50 => "Top half",
        >= 25 => "Bottom half",
        _ => "Bottom 25%",
    };
}
