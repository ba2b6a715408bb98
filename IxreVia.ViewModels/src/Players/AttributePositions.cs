namespace IxreVia.ViewModels.Players;

/// <summary>The positions a player's familiarity is rated at, as the position filter names them.</summary>
public static class AttributePositions
{
    /// <summary>The names of the familiarity columns, in catalogue order.</summary>
    public static IReadOnlyList<string> PositionNames { get; } = PlayerColumns.All
        .Where(c => c.Group == PlayerColumnGroup.Positions)
        .Select(c => c.Name)
        .ToList();
}
