using System;

namespace FMScoring;

/// <summary>
/// Outcome of a likelihood-based player-club join run against a database:
/// how many staff were scored, gated or unknown for the given club.
/// </summary>
public sealed record JoinLikelihoodResult(
    string DatabasePath,
    long   Scored,
    long   Gated,
    long   Unknown,
    string ClubName,
    DateOnly? GameDate,
    string Skipped,
    TimeSpan Elapsed,
    long FromSave = 0);

/// <summary>
/// Progress report for one stage of a join run: items done out of that stage's total.
/// </summary>
public sealed record JoinLikelihoodProgress(string Stage, long Done, long Total);
