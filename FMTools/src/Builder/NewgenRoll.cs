/*
 * Result of a newgen roll: attribute values keyed by name, current ability, position, a price
 * drift figure and text notes.
 */
using FMTools.Models;

namespace FMTools.Builder;

/// <summary>
/// Výstupní ability + attribute shape vygenerovaného hráče.
/// </summary>
public sealed record NewgenRoll
{
    public required IReadOnlyDictionary<string, int> Attributes { get; init; }

    public required int CurrentAbility { get; init; }

    public required Position Position { get; init; }

    public required double PriceDrift { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }
}
