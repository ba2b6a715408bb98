/*
 * Input for a newgen roll: position ratings, an attribute list, current ability with an optional
 * already rolled value, a required seed, and a spread that defaults to the mature solver's 1.0.
 */
namespace FMTools.Builder;

/// <summary>
/// Vstupní request pro roll nového hráče.
/// </summary>
public sealed record NewgenRollRequest
{
    public required IReadOnlyList<int> PositionRatings { get; init; }
    public required IReadOnlyList<int> Attributes { get; init; }
    public required int CurrentAbility { get; init; }
    public int? RolledCurrentAbility { get; init; }
    public required int Seed { get; init; }
    public double Spread { get; init; } = MatureVectorSolver.DefaultSpread;

    public bool SpendFreeAttributes { get; init; } = true;
}
