using System.Reflection;

namespace IxreVia.Contracts;

public sealed record PlayerChartPoint(
    long UniqueId,
    string Name,
    string Club,
    int Age,
    string PositionSummary,
    double X,
    double Y,
    double? Size);

public sealed record PlayerChartResponse(
    IReadOnlyList<PlayerChartPoint> Points,
    long Matching,
    long MissingValues,
    bool Truncated);

/// Single source of truth for which columns a caller may plot. The set is derived from the
/// numeric properties of <see cref="PlayerRow"/>, so adding a column to the player query
/// extends the chart automatically. Text columns are meaningless on a numeric axis, so they never appear.
public static class PlayerChart
{
    /// <summary>
    /// Built once when the type is first used. Only public instance properties of PlayerRow are
    /// considered.
    /// </summary>
    private static readonly HashSet<string> Numeric = typeof(PlayerRow).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p =>
        {
            // Unwraps nullable columns such as int? so optional numbers stay chartable.
            // Non-nullable types give null here, hence the fallback.
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(double) || type == typeof(float) || type == typeof(decimal);
        })
        .Select(p => p.Name)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Matching is ordinal, so a name differing only in case is rejected. Null returns false.
    /// </summary>
    public static bool IsChartable(string name) => name is not null && Numeric.Contains(name);

    /// <summary>
    /// Upper bound on points in one chart response.
    /// </summary>
    public const int MaxPoints = 5000;
}
