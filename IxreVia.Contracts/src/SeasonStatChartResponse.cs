namespace IxreVia.Contracts;

/// <summary>What the plot was given: the points, the count of matching rows,
/// the count of rows with missing values, and whether the point list was
/// truncated.</summary>
public sealed record SeasonStatChartResponse(IReadOnlyList<SeasonStatChartPoint> Points,
    long Matching, long MissingValues, bool Truncated);
