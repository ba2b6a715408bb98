using System.Collections.Concurrent;
using System.Collections.Generic;
using FMDatabase;

namespace FMDatabase.Save;

/// <summary>One progress report — a message and a completion estimate, from the worker that is
/// generating the intake.</summary>
public sealed record YouthIntakeProgress(string Message, double Fraction);

/// <summary>
/// What to look for in the live data set when planning a youth intake.
/// </summary>
public sealed record YouthIntakeFilter(
    int Count = 5,
    int MinPotential = 150,
    int MaxPotential = 250,
    int MinAge = 14,
    int MaxAge = 17,
    int MinDetermination = 14,
    int MinProfessionalism = 14,
    int? NationId = null,
    IReadOnlyList<string>? Positions = null,
    bool WithIdentity = false,
    bool FullRecord = false);

/// <summary>A promising live record, sorted into something a reader can recognise as a footballer.</summary>
public sealed record YouthIntakePlayer(
    LiveRecord Record,
    string Name,
    int Age,
    string Nation,
    int NationId,
    int Determination,
    int Professionalism,
    ushort TeamCode,
    bool IsGoalkeeper,
    string PositionSummary)
{
    /// <summary>
    /// A record with no uid reports 0 here, so callers matching or keying on Uid see every uid-less
    /// record under 0; check Record.Uid directly when absence matters.
    /// </summary>
    public uint Uid => Record.Uid ?? 0;
    /// <summary>
    /// Read through to the record on every access rather than copied at construction, so ability
    /// values follow any later change to the record.
    /// </summary>
    public int CurrentAbility => Record.CurrentAbility;
    public int PotentialAbility => Record.PotentialAbility;
}

/// <summary>A donor and the player it is paired with, with notes on the pairing.</summary>
public sealed record YouthIntakePairing(
    YouthIntakePlayer Recipient,
    YouthIntakePlayer Donor,
    IReadOnlyList<string> Notes);

/// <summary>The whole intake — the pairings, and what was left out.</summary>
public sealed record YouthIntakePlan(
    IReadOnlyList<YouthIntakePairing> Pairings,
    IReadOnlyList<string> Skipped,
    int EligibleDonors,
    int EditCount,
    string Log);
