namespace FMScoring;

/// <summary>
/// One step of deriving the player's likely price: the multiplier it applied, with the reason it was taken.
/// See <see cref="LikelyPrice"/>.
/// </summary>
/// <param name="Reason">Why the step was taken - the basis it was taken on.</param>
public readonly record struct PriceFactor(
    string Name,
    double Multiplier,
    string Reason
);
