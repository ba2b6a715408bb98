using FMReader.Models;

namespace FMTools.Projection;

/// <summary>
/// The potential-derived ceiling that the rating projects toward: the exact
/// <c>PotentialAbility</c> when present and positive, otherwise the top of the <c>PotentialAbilityRange</c> band
/// when the exact value is unreadable.
/// </summary>
public static class PotentialTarget {
    /// <summary>
    /// A zero or negative exact value counts as unreadable. A negative range top also yields 0, so
    /// the result is never negative.
    /// </summary>
    public static int For(int potentialAbility, int potentialRangeMax) =>
        potentialAbility > 0 ? potentialAbility : Math.Max(0, potentialRangeMax);

    public static int For(FoundPlayer? player) => player is null ? 0 : For(player.PotentialAbility, player.PotentialAbilityRange?.Max ?? 0);
}
