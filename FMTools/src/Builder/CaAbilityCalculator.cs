/*
 * Prices an attribute set for a position as a weighted sum of per-position costs. It then moves a
 * known baseline ability by the price difference between two attribute sets, rather than pricing
 * the new set from scratch.
 */
using FMTools.Models;
using FMTools.Projection;

namespace FMTools.Builder;

/// <summary>
/// Projects marginal build edits onto FM26's current-ability calculation.
/// </summary>
public static class CaAbilityCalculator
{
    public static double Price(Position position, IReadOnlyDictionary<AttributeType, int> attributes)
    {
        double total = 0;
        foreach ((AttributeType attribute, int value) in attributes)
        {
            // Zero and negative values add nothing, so an attribute at 0 or below counts as absent
            // from the price.
            if (value > 0)
            {
                total += CaAttributeCostTable.Cost(position, attribute) * value;
            }
        }

        return total;
    }

    public static double Difference(Position position, IReadOnlyDictionary<AttributeType, int> from, IReadOnlyDictionary<AttributeType, int> to) =>
        Price(position, to) - Price(position, from);

    /// <summary>
    /// Example: a baseline of 150 and a difference of +2.5 gives 152.5, which rounds away from zero
    /// to 153. Results below 1 or above 200 are clamped to those bounds.
    /// </summary>
    public static int Rebase(
        Position position,
        int baselineAbility,
        IReadOnlyDictionary<AttributeType, int> baselineAttributes,
        IReadOnlyDictionary<AttributeType, int> attributes) =>
        (int)Math.Clamp(
            Math.Round(baselineAbility + Difference(position, baselineAttributes, attributes), MidpointRounding.AwayFromZero),
            1,
            200);
}
