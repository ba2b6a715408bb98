namespace IxreVia.Contracts;

/// <summary>One mark in a scatter: a player-season. Club, season and position
/// family travel with the point, so hovering can show all three and the state
/// can be colour-keyed without a second pass over the data.</summary>
public sealed record SeasonStatChartPoint(long UniqueId, string Name, string Club, string Season,
    string PositionFamily, string League, double X, double Y, double? Size);
