using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>
/// The statistic columns of <c>player_season_stats</c>: one per stored season figure
/// (<see cref="SeasonStatField.IsStored"/>), each a whole number.
/// </summary>
public static class DetailedStatColumns
{
    /// <summary>Each column's name and declared type, in <see cref="SeasonStatFields.All"/> order.</summary>
    public static IReadOnlyList<(string Name, string Type)> All { get; } =
        [.. SeasonStatFields.All.Where(field => field.IsStored).Select(field => (field.Name, "INTEGER"))];
}
