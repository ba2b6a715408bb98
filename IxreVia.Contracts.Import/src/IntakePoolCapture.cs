using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreVia.Contracts.Import;

/// <summary>
/// The fresh-intake pool's identity, captured from the save at generation.
/// </summary>
public sealed record IntakePoolCapture(
    uint CareerId,
    uint ManagedClubId,
    DateOnly GameDate,
    int IntakeYear,
    DateTime CapturedUtc,
    string SaveName,
    IReadOnlyList<IntakePoolIdentity> Candidates)
{
    /// <summary>Has candidates, and every candidate resolved to its identity keys.</summary>
    public bool IsComplete => Candidates.Count > 0 && Candidates.All(c => c.HasKey);
}

/// <summary>
/// One candidate's identity: the name keys plus the values the candidate is matched by.
/// </summary>
public sealed record IntakePoolIdentity(
    int Slot,
    uint FirstNameId,
    uint SurnameId,
    int NationCode,
    IReadOnlyList<int> Positions,
    IReadOnlyList<int> Attributes,
    int CurrentAbility,
    int PotentialAbility,
    string Name)
{
    /// <summary>
    /// Both name keys resolved.
    /// </summary>
    public bool HasKey => FirstNameId != 0 && SurnameId != 0;
}

