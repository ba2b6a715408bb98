namespace FMReader.Models;

/// <summary>
/// A potential ability as the save holds it: an exact value (Min = Max, IsRange false) or a
/// band for a player whose potential is stored as a range.
/// </summary>
public sealed record AbilityRange(int Min, int Max, bool IsRange) {
    /// <summary>An exact value, with no range around it.</summary>
    public static AbilityRange Literal(int value) => new(value, value, false);
}
