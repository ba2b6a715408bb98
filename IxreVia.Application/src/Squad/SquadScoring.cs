using IxreVia.Contracts;
using FMReader.Models;
using FMTools.Models;
using FMTools.Suitability;
using System.Reflection;

namespace IxreVia.Application.Squad;

/// <summary>
/// One position's suitability under one perspective. The same function runs over the live model and
/// over a projected PlayerRow read straight off the store: the projection lands through
/// ScoringAttributes, so a projected player is scored with the same maths as the live one.
/// </summary>
public static class SquadScoring
{
    /// <summary>
    /// Built once by reflection over PlayerRow's public instance properties. Column names must
    /// match property names exactly, because the lookup is ordinal and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> RowProperties = typeof(PlayerRow)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);

    /// <summary>Scores a player at a position; IP or OOP. The position's best role under that phase stands for the position.</summary>
    public static double PositionScore(FoundPlayer player, PlayerAttributes attributes, Position position, RolePhase phase)
    {
        // Familiarity comes from the player's own position ratings, never from the attributes
        // passed in. A projected perspective is therefore scored with today's familiarity.
        PositionFamiliarity familiarity = PlayerSuitabilityService.ResolveFamiliarity(player.Position, player.Positions, position);
        Role[] roles = phase == RolePhase.InPossession ? position.InPossessionRoles : position.OutOfPossessionRoles;
        // Starting at zero means a position with no roles for the phase scores 0. Any negative
        // adjusted score is also lifted to 0.
        double best = 0;
        foreach (Role role in roles)
            best = Math.Max(best, RoleSuitabilityScorer.Score(attributes, role, position, phase, familiarity).AdjustedScore100);
        return best;
    }

    /// <summary>A specific role; without one, the position's best role stands in.</summary>
    public static double RoleScore(FoundPlayer player, PlayerAttributes attributes, Position position, Role? role, RolePhase phase)
    {
        // With no role given, the score matches PositionScore, the best role's score under this
        // phase.
        if (role is null)
            return PositionScore(player, attributes, position, phase);
        PositionFamiliarity familiarity = PlayerSuitabilityService.ResolveFamiliarity(player.Position, player.Positions, position);
        return RoleSuitabilityScorer.Score(attributes, role, position, phase, familiarity).AdjustedScore100;
    }

    /// <summary>Effective CA at a position, read from the row's EffectiveCaNow column.</summary>
    public static int? EffectiveCa(PlayerRow? row, Position position) =>
        row is null || PositionKey(position) is not { } key ? null : ReadInt(row, MatchEngineScoreColumns.EffectiveCaNow(key));

    /// <summary>Effective CA at a position if the player were fully familiar with it.</summary>
    public static int? EffectiveCaIfFamiliar(PlayerRow? row, Position position) =>
        row is null || PositionKey(position) is not { } key ? null : ReadInt(row, MatchEngineScoreColumns.EffectiveCa(key));

    /// <summary>The position a player's EffectiveCaNow is highest at.</summary>
    public static (string Key, int EffectiveCa)? BestEffectiveCa(PlayerRow? row)
    {
        // The result stays null when no catalogue position yields an integer EffectiveCaNow value.
        if (row is null) return null;
        (string Key, int EffectiveCa)? best = null;
        // The strict greater-than keeps the earlier catalogue position on ties.
        foreach (ScoredPosition position in ScoredPositions.All)
            if (ReadInt(row, MatchEngineScoreColumns.EffectiveCaNow(position.Key)) is { } value && (best is not { } b || value > b.EffectiveCa))
                best = (position.Key, value);
        return best;
    }

    /// <summary>The score-matrix column for a Position variant, matched to the catalogue by its printed name.</summary>
    public static string? PositionKey(Position position)
    {
        // The Position variant's type name is matched against DisplayName with spaces removed, so
        // "Defensive Midfielder" matches DefensiveMidfielder. With no match the result is null,
        // and EffectiveCa then returns null too.
        string typeName = position.GetType().Name;
        return ScoredPositions.All.FirstOrDefault(p => string.Equals(p.DisplayName.Replace(" ", string.Empty), typeName, StringComparison.Ordinal))?.Key;
    }

    /// <summary>A numeric row column by name, or null when absent or non-numeric.</summary>
    public static double? ReadDouble(PlayerRow row, string column)
    {
        // An unknown column name is reported as null rather than thrown.
        if (!RowProperties.TryGetValue(column, out PropertyInfo? property))
            return null;
        // Only double, float, int and long values convert. A null value or any other type, decimal
        // included, gives null.
        return property.GetValue(row) switch { double d => d, float f => f, int i => i, long l => l, _ => null };
    }

    /// <summary>An integer row column by name, or null when absent.</summary>
    public static int? ReadInt(PlayerRow row, string column) =>
        RowProperties.TryGetValue(column, out PropertyInfo? property) && property.GetValue(row) is int value ? value : null;

    /// <summary>
    /// Which foot does the work: the stronger foot carries the player, and fifteen or more on each
    /// foot is two-footed. The structural shape behind the squad's preferred foot.
    /// </summary>
    public static string Footedness(FoundPlayer player) => Footedness(ParseFoot(player.LeftFoot), ParseFoot(player.RightFoot));
    /// <summary>
    /// A foot value of 15 or more on both sides counts as two-footed. For example, 15/18 gives
    /// "Both", 14/20 gives "Right", and equal values below 15 such as 10/10 give "Right".
    /// </summary>
    public static string Footedness(int left, int right)
    {
        // Both feet at zero means no foot data, so the result is an empty string rather than a
        // side.
        if (left == 0 && right == 0) return "";
        if (Math.Min(left, right) >= 15) return "Both";
        return left > right ? "Left" : "Right";
    }
    /// <summary>
    /// Text that is not an invariant-culture integer counts as 0. If both feet fail to parse,
    /// Footedness returns "".
    /// </summary>
    private static int ParseFoot(string value) => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int foot) ? foot : 0;
}
