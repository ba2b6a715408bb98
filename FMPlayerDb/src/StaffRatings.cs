using System.Globalization;
using IxreVia.Contracts.Staff;

namespace FMPlayerDb;

/// <summary>
/// A staff role's CA as SQL: <see cref="StaffRoleWeights.RoleCa"/> worked out by the database
/// over the staff columns, so a search can sort and filter on it.
/// </summary>
public static class StaffRatings
{
    /// <summary>
    /// The weighted sum of the role's attributes plus its squared terms, capped at 200 and rounded
    /// half away from zero, as an INTEGER; an unset attribute counts as 0. NULL where the role
    /// reads no attribute that is set.
    /// </summary>
    /// <param name="attribute">The SQL of one attribute by name, or <c>NULL</c>.</param>
    public static string Expression(StaffGame game, StaffRole role, Func<string, string> attribute)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(attribute);
        var straight = StaffRoleWeights.For(game, role.Key);
        var squares = StaffRoleWeights.SquaresFor(game, role.Key);
        var inputs = straight.Keys.Concat(squares.Keys).Distinct(StringComparer.Ordinal).Select(attribute)
            .Where(sql => sql != "NULL").ToList();
        if (inputs.Count == 0)
        {
            return "CAST(NULL AS INTEGER)";
        }

        var terms = straight.Select(w => $"{Sql(w.Value)} * COALESCE({attribute(w.Key)}, 0)")
            .Concat(squares.Select(q => $"{Sql(q.Value)} * POWER(COALESCE({attribute(q.Key)}, 0), 2)"));
        // DuckDB's ROUND takes halves away from zero, as RoleCa does.
        return $"(CASE WHEN COALESCE({string.Join(", ", inputs)}) IS NULL THEN NULL "
            + $"ELSE CAST(ROUND(LEAST(200, {string.Join(" + ", terms)})) AS INTEGER) END)";
    }

    private static string Sql(double value) => value.ToString("0.0#########", CultureInfo.InvariantCulture);
}
