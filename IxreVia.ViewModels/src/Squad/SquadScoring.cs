namespace IxreVia.ViewModels.Squad;

using IxreVia.Contracts;
using IxreVia.Contracts.Squad;

/// <summary>
/// Scores read from the engine, presented per player. The engine figures the suitability; this class
/// only looks the score up.
/// </summary>
public static class SquadScoring
{
    /// <summary>The shortlist row's properties by name, for reading a column's stat off it generically.</summary>
    private static readonly Dictionary<string, System.Reflection.PropertyInfo> Properties =
        typeof(PlayerRow).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .ToDictionary(p => p.Name);

    /// <summary>
    /// Reads a stat off the shortlist row by property name. Null when the property is unknown or the
    /// value is not an integer.
    /// </summary>
    public static int? ReadInt(PlayerRow row, string column)
        => Properties.TryGetValue(column, out var property) && property.GetValue(row) is int value ? value : null;

    /// <summary>The perspective's scores at the position, or null when it has none.</summary>
    public static SquadPositionScoresDto? At(SquadPerspectiveScoresDto perspective, SquadPositionOption position) =>
        perspective.Positions.FirstOrDefault(p =>
            string.Equals(p.PositionTypeName, position.PositionTypeName, StringComparison.Ordinal));

    /// <summary>
    /// The whole-position score for the phase. Null when the player has no scores at the position.
    /// </summary>
    public static double? PositionScore(
        SquadPerspectiveScoresDto perspective,
        SquadPositionOption position,
        ScoringPhase phase)
    {
        // The first position whose name matches exactly is used. No match gives null.
        var scores = At(perspective, position);
        // Any phase other than InPossession reads the out-of-possession score.
        return scores is null ? null : phase == ScoringPhase.InPossession ? scores.InPossession : scores.OutOfPossession;
    }

    /// <summary>
    /// The role's score were the player familiar with the position, or the best role's when no role is
    /// chosen. Falls back to <see cref="RoleScore" /> where the engine gave no such table.
    /// </summary>
    public static double? RoleScoreIfFamiliar(SquadPerspectiveScoresDto perspective, SquadPositionOption position, SquadRoleOption? role, ScoringPhase phase)
    {
        var ifFamiliar = At(perspective, position);
        var table = phase == ScoringPhase.InPossession ? ifFamiliar?.InPossessionRolesIfFamiliar : ifFamiliar?.OutOfPossessionRolesIfFamiliar;
        // With no if-familiar table for the phase, or no scores at the position at all, this
        // answers as RoleScore does. That answer is null when the position is missing.
        if (table is null)
            return RoleScore(perspective, position, role, phase);

        // With no role, the best role in the table stands in. An empty table gives null instead of
        // letting Max throw.
        if (role is null)
            return table.Count is 0 ? null : table.Values.Max();

        // Unlike a missing table, a role missing from an existing table gives null, not the plain
        // role score.
        return table.TryGetValue(role.RoleId, out var value) ? value : null;
    }

    /// <summary>
    /// The role's own score when a role is chosen; the position's whole-position number when the role
    /// is left open.
    /// </summary>
    public static double? RoleScore(
        SquadPerspectiveScoresDto perspective,
        SquadPositionOption position,
        SquadRoleOption? role,
        ScoringPhase phase)
    {
        // An open role gets the whole-position score, not the highest role score that the
        // if-familiar variant uses.
        if (role is null)
            return PositionScore(perspective, position, phase);

        var table = phase == ScoringPhase.InPossession
            ? At(perspective, position)?.InPossessionRoles
            : At(perspective, position)?.OutOfPossessionRoles;
        // Null when the position or the role is absent from the phase's table.
        return table is not null && table.TryGetValue(role.RoleId, out var value) ? value : null;
    }

    /// <summary>The player's effective CA at the position.</summary>
    public static int? EffectiveCa(SquadPerspectiveScoresDto perspective, SquadPositionOption position) =>
        At(perspective, position)?.EffectiveCa;

    /// <summary>The effective CA at the position were the player familiar with it.</summary>
    public static int? EffectiveCaIfFamiliar(SquadPerspectiveScoresDto perspective, SquadPositionOption position) =>
        At(perspective, position)?.EffectiveCaIfFamiliar;

    /// <summary>
    /// The player's value of an attribute as the perspective holds it, falling back to the shortlist
    /// row where the perspective has none.
    /// </summary>
    public static int? Attribute(SquadPerspectiveScoresDto perspective, PlayerRow row, string property) =>
        perspective.Attributes.TryGetValue(property, out var value) ? value : ReadInt(row, property);

    /// <summary>The player's footedness from the two foot ratings.</summary>
    public static string Footedness(PlayerRow row) =>
        row.LeftFoot == 0 && row.RightFoot == 0 ? string.Empty :
            Math.Min(row.LeftFoot, row.RightFoot) >= 15 ? "Both" :
            row.LeftFoot <= row.RightFoot ? "Right" : "Left";

    /// <summary>Whether the player plays on the named foot, "Both" counting for either.</summary>
    public static bool Plays(PlayerRow row, SquadFoot foot) => foot switch
    {
        SquadFoot.PreferLeft => Footedness(row) is "Left" or "Both",
        SquadFoot.PreferRight => Footedness(row) is "Right" or "Both",
        _ => true,
    };

    /// <summary>
    /// The group a candidate's score is taken from: the one holding its highest assignment score
    /// among the relevant groups.
    /// </summary>
    public static string BestSlotPositionTypeName(SquadPerspectiveScoresDto perspective, IReadOnlySet<string> relevantGroups)
    {
        var best = string.Empty;
        var bestScore = int.MinValue;
        foreach (var row in perspective.Positions)
        {
            // Strictly greater wins, so on a tie the earlier row keeps it: A 3, B 5, C 5 gives B.
            // Rows outside the relevant groups never count.
            if (!relevantGroups.Contains(row.PositionTypeName) || row.Assignment <= bestScore) continue;
            bestScore = row.Assignment;
            best = row.PositionTypeName;
        }

        // Empty when no row belongs to a relevant group.
        return best;
    }
}
