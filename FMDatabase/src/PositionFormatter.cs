namespace FMDatabase;

/// <summary>
/// Shortens a position summary (the slot names of <see cref="PersonRecord.PositionSlots"/> plus
/// <c>GK</c>, joined by ", ") into the grouped form a squad list shows: <c>DL, DC, DR, DM</c> becomes
/// <c>D (RLC), DM</c>.
/// </summary>
public static class PositionFormatter
{
    // Roles in pitch order, the longest prefix first where one role's name starts another's.
    private static readonly string[] Roles = ["GK", "WB", "DM", "D", "AM", "M", "ST"];
    private static readonly string[] DisplayOrder = ["GK", "D", "WB", "DM", "M", "AM", "ST"];

    public static string Abbreviate(string? positions)
    {
        if (string.IsNullOrWhiteSpace(positions))
        {
            return string.Empty;
        }

        var sides = new Dictionary<string, string>();
        var unknown = new List<string>();
        foreach (var slot in positions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var role = Roles.FirstOrDefault(r => slot.StartsWith(r, StringComparison.Ordinal)
                && slot.Length - r.Length <= 1 && (slot.Length == r.Length || "LCR".Contains(slot[^1])));
            if (role is null)
            {
                unknown.Add(slot);
                continue;
            }
            var side = slot[role.Length..];
            sides[role] = sides.TryGetValue(role, out var known) ? known + side : side;
        }

        var parts = DisplayOrder.Where(sides.ContainsKey).Select(role =>
        {
            var held = string.Concat("RLC".Where(sides[role].Contains));
            return held.Length == 0 ? role : $"{role} ({held})";
        });
        return string.Join(", ", parts.Concat(unknown));
    }
}
