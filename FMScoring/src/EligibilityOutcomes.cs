/*
 * Immutable records that carry eligibility scan output: permit and registration outcomes as status
 * and reason strings, scan totals with elapsed time, and progress snapshots.
 */
using System;

namespace FMScoring;

/// <summary>
/// As a readonly record struct, two outcomes with equal Status, Reason and Basis compare equal by
/// value.
/// </summary>
public readonly record struct PermitOutcome(string Status, string Reason, string Basis);

/// <summary>
/// Same shape as PermitOutcome, minus Basis.
/// </summary>
public readonly record struct RegistrationOutcome(string Status, string Reason);

/// <summary>Result of the player eligibility scan.</summary>
public sealed record EligibilityResult(
    string DatabasePath,
    long Players,
    long Exempt,
    long Restricted,
    long Unknown,
    long RegistrationBlocked,
    long RegistrationConsumesSlot,
    string? NationName,
    string CompetitionName,
    DateOnly? GameDate,
    string? Skipped,
    TimeSpan Elapsed);

/// <summary>Progress snapshot for the eligibility scan.</summary>
public sealed record EligibilityProgress(string Stage, long Done, long Total);
