using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Staff;

/// <summary>One training area of the plan, and the coach the plan gives it to.</summary>
/// <param name="Key">Area key - the "Stars{Key}" column behind the area's rating.</param>
/// <param name="Label">Display label.</param>
/// <param name="Coach">The staff member given this area - null when no coach was given it.</param>
/// <param name="Stars">The coach's rating in this area - 0 when no coach was chosen.</param>
public sealed record StaffCoverageArea(string Key, string Label, StaffRow? Coach, double Stars);

/// <summary>Suggests who should coach which training area.</summary>
public static class StaffCoverage
{
    /// <summary>The roles that can train a team.</summary>
    public static IReadOnlyList<string> CoachingRoles { get; } =
    [
        "Coach",
        "FitnessCoach",
        "GoalkeepingCoach",
        "SetPieceCoach",
        "AssistantManager",
    ];

    /// <summary>A coach's rating in one area - 0.5 when there is no reading.</summary>
    public static double Stars(StaffRow coach, string areaKey)
        => StaffColumns.Value(coach, $"Stars{areaKey}") is double stars ? stars : 0.5;

    /// <summary>
    /// Gives each area at most one coach and each coach at most one area, at the highest
    /// star floor (5 down to 0.5, in half steps) at which as many areas are seated as there
    /// can be.
    /// </summary>
    public static IReadOnlyList<StaffCoverageArea> Suggest(IReadOnlyList<StaffRow> coaches)
    {
        ArgumentNullException.ThrowIfNull(coaches);
        var areas = StaffTrainingStars.Areas;
        int rows = coaches.Count;
        if (rows == 0)
            return areas.Select(a => new StaffCoverageArea(a.Key, a.Label, null, 0)).ToList();

        var stars = new double[rows, areas.Count];
        for (int c = 0; c < rows; c++)
            for (int a = 0; a < areas.Count; a++)
                stars[c, a] = Stars(coaches[c], areas[a].Key);
        int seats = Math.Min(rows, areas.Count);

        // Highest rating that still seats every area - the search can only go down.
        int[]? best = null;
        // Floors step down from 5 by exact halves; the first floor that fills every seat wins.
        for (double floor = 5; floor >= 0.5 && best is null; floor -= 0.5)
        {
            var chosen = MaxWeight(stars, rows, areas.Count, floor);
            // Seats is min(coaches, areas), so 3 coaches and 5 areas need only 3 pairs.
            if (chosen.Count(x => x >= 0) >= seats) best = chosen;
        }
        // No floor seated every area: take the best seating with no floor at all.
        best ??= MaxWeight(stars, rows, areas.Count, 0);

        return areas.Select((a, i) =>
        {
            // best is indexed by coach, so this finds the coach given area i, or -1.
            int coach = Array.IndexOf(best, i);
            if (coach < 0)
                return new StaffCoverageArea(a.Key, a.Label, null, 0);
            return new StaffCoverageArea(a.Key, a.Label, coaches[coach], stars[coach, i]);
        }).ToList();
    }

    /// <summary>
    /// Which area each coach is given (-1 for none), by the Hungarian method: the seating
    /// worth the most stars, where a pairing below <paramref name="floor"/> counts as a heavy
    /// loss and is never handed out.
    /// </summary>
    private static int[] MaxWeight(double[,] stars, int coaches, int areas, double floor)
    {
        // Padding to a square with zero-gain rows or columns lets the method run when there are
        // more coaches than areas, or fewer.
        int size = Math.Max(coaches, areas);
        var cost = new double[size + 1, size + 1];
        for (int r = 1; r <= size; r++)
            for (int c = 1; c <= size; c++)
            {
                double gain = r <= coaches && c <= areas
                    ? stars[r - 1, c - 1] >= floor ? stars[r - 1, c - 1] : -1e6
                    : 0;
                // The method minimises, so gains become negative costs.
                cost[r, c] = -gain;
            }

        var u = new double[size + 1];
        var v = new double[size + 1];
        // row maps an area column to the coach row seated in it. Column 0 holds the coach being
        // added.
        var row = new int[size + 1];
        var way = new int[size + 1];
        for (int i = 1; i <= size; i++)
        {
            row[0] = i;
            int j0 = 0;
            var reduced = Enumerable.Repeat(double.PositiveInfinity, size + 1).ToArray();
            var used = new bool[size + 1];
            do
            {
                used[j0] = true;
                int i0 = row[j0], j1 = 0;
                double delta = double.PositiveInfinity;
                for (int j = 1; j <= size; j++)
                    if (!used[j])
                    {
                        double c = cost[i0, j] - u[i0] - v[j];
                        if (c < reduced[j]) { reduced[j] = c; way[j] = j0; }
                        if (reduced[j] < delta) { delta = reduced[j]; j1 = j; }
                    }
                for (int j = 0; j <= size; j++)
                    if (used[j]) { u[row[j]] += delta; v[j] -= delta; }
                    else reduced[j] -= delta;
                j0 = j1;
            } while (row[j0] != 0);
            do
            {
                int j1 = way[j0];
                row[j0] = row[j1];
                j0 = j1;
            } while (j0 != 0);
        }

        var chosen = Enumerable.Repeat(-1, coaches).ToArray();
        for (int r = 1; r <= areas; r++)
        {
            int c = row[r];
            // The method always pairs every row with some column, so a sub-floor pair can still
            // come out when nothing better exists. It is dropped here and leaves the area empty.
            // Pairs with padding coaches are dropped too.
            if (c >= 1 && c <= coaches && stars[c - 1, r - 1] >= floor)
                chosen[c - 1] = r - 1;
        }
        return chosen;
    }
}
