using System;
using System.Collections.Generic;

namespace FMScoring;

/// <summary>
/// A player's likely price in pounds, the basis it rests on, and the steps that led to it.
/// </summary>
/// <remarks>
/// Each step is a <see cref="PriceFactor"/>. <see cref="Unknown"/> carries no price at all.
/// </remarks>
public sealed record LikelyPrice(
    long? PriceGbp,
    PriceBasis Basis,
    IReadOnlyList<PriceFactor> Factors
)
{
    /// <summary>
    /// Whether this is an estimated price, as opposed to a save value or no price at all.
    /// </summary>
    /// <remarks>True when <see cref="PriceGbp"/> exists and the basis is not <see cref="PriceBasis.SaveValue"/>.</remarks>
    public bool IsEstimate => PriceGbp != null && Basis != PriceBasis.SaveValue;
    
    /// <summary>
    /// One shared instance. Its null price makes IsEstimate false, and its factor list is empty,
    /// not null.
    /// </summary>
    public static LikelyPrice Unknown { get; } = new(null, PriceBasis.None, Array.Empty<PriceFactor>());
}
