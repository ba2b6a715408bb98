#nullable enable

using System;
using System.Collections.Generic;

namespace FMScoring;

/// <summary>
/// A player's estimated chance of joining a club where they don't
/// currently play.
/// </summary>
/// <param name="NativeScore">
/// The estimate on the native 0-20 scale. <c>Null</c> when we don't know
/// the player's ability.
/// </param>
/// <param name="Percent">The estimate as a percentage.</param>
/// <param name="Band">
/// The band the estimate falls in. <c>Null</c> when we don't know the
/// player's ability.
/// </param>
/// <param name="Basis">What the estimate starts from.</param>
/// <param name="Gate">Which gate decided the estimate.</param>
/// <param name="Confidence">How much the estimate can be relied on.</param>
/// <param name="Factors">The model's inputs for this player.</param>
/// <param name="ReportDate">The save's own date, where it is known.</param>
public sealed record JoinLikelihood(
    int? NativeScore,
    int? Percent,
    string? Band,
    JoinBasis Basis,
    JoinGate Gate,
    JoinConfidence Confidence,
    IReadOnlyList<JoinFactor> Factors,
    DateOnly? ReportDate = null);
