namespace IxreVia.Contracts;

/// <summary>One plot: a chartable stat on either axis, one point per matching
/// player-season, and an optional third stat that sizes each mark.</summary>
public sealed record SeasonStatChartRequest(SeasonStatsFilter Filter, string X, string Y,
    string? Size = null, SortSpec? Sort = null, int MaxPoints = SeasonStatChart.MaxPoints);

public static class SeasonStatChart
{
    /// <summary>
    /// Also the default MaxPoints of SeasonStatChartRequest.
    /// </summary>
    public const int MaxPoints = 5000;

    /// <summary>
    /// A name is chartable only when the field lookup finds it.
    /// </summary>
    public static bool IsChartable(string name) => SeasonStatFields.Find(name) is not null;
}
