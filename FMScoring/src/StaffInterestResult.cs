using System;

namespace FMScoring;

/// <summary>
/// Outcome of one staff interest judgement.
///
/// <para><b>What this is and isn't.</b> This is a PURE value object — it
/// computes nothing. It is built by the caller from facts the caller already
/// measured (the staff count, the interested count, the bar). It carries
/// READING OUTCOMES (how many staff, how many interested, the bar), exactly
/// like a DB row's columns; it computes no score and rounds nothing.</para>
///
/// <para><b>Why a record.</b> Equality is by value, so a change in any
/// field changes the record.</para>
/// </summary>
/// <param name="Staff">Staff rows walked for the requested squad.</param>
/// <param name="Rows">Total INTEREST rows visited.</param>
/// <param name="Interested">Rows that passed every gate.</param>
/// <param name="ClubName">The club the walk was enumerated for.</param>
/// <param name="JudgeName">The judge (manager) the rows were enumerated by.</param>
/// <param name="Bar">The bar the result was measured against.</param>
/// <param name="Skipped">Why the method returned early, or <c>null</c> when the walk ran.</param>
/// <param name="Elapsed">Wall-clock time of the call.</param>
public sealed record StaffInterestResult(
    long Staff,
    long Rows,
    long Interested,
    string ClubName,
    string JudgeName,
    int Bar,
    string Skipped,
    TimeSpan Elapsed);
