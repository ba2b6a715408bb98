namespace IxreVia.Contracts;

/// <summary>A scatter chart of the players matching a filter: the X and Y columns, an optional size column, a sort
/// order and a cap on the number of points.</summary>
public sealed record PlayerChartRequest(PlayerFilter Filter, string X, string Y,
    string Size = null, IReadOnlyList<SortSpec> Sort = null, int MaxPoints = 5000);
