namespace IxreVia.Contracts;

/// <summary>A position a role is scored for: a short <c>Key</c> and the
/// <c>DisplayName</c> shown for it.</summary>
public sealed record ScoredPosition(string Key, string DisplayName);

/// <summary>
/// Nine positions, each with a unique short key. The presets in SeasonRoleScores use family keys
/// such as "DM-CM" and "AM-W", which are not entries here.
/// </summary>
public static class ScoredPositions
{
    /// <summary>In match-role order: defence, midfield, attack.</summary>
    public static IReadOnlyList<ScoredPosition> All { get; } =
    [
        new("GK", "Goalkeeper"),
        new("CB", "Central Defender"),
        new("FB", "Full Back"),
        new("WB", "Wing Back"),
        new("DM", "Defensive Midfielder"),
        new("CM", "Central Midfielder"),
        new("AM", "Attacking Midfielder"),
        new("W", "Winger"),
        new("ST", "Striker"),
    ];
}
