using System;
using System.Collections.Generic;

namespace IxreVia.Contracts.Squad;

/// <summary>The managed club's senior squad (as on the Squad page's Squad tab), for the browser view.</summary>
public sealed record SquadDto(
    long ClubId,
    string ClubName,
    IReadOnlyList<SquadMemberDto> Players,
    long? TransferBudgetGbp = null);

/// <summary>
/// One player on the managed club's senior squad. Loan club, availability and joining date are
/// optional; <see cref="Squad"/> names the group the player belongs to.
/// </summary>
public sealed record SquadMemberDto(
    long UniqueId,
    string Name,
    int Age,
    string PositionSummary,
    int? SquadNumber,
    string SquadStatus,
    int CurrentAbility,
    int PotentialAbility,
    string Squad,
    string? LoanClub = null,
    string? AvailableFor = null,
    DateOnly? JoiningOn = null)
{
    /// <summary>The fixed on-loan group.</summary>
    public const string OnLoanSquad = "On loan";
    /// <summary>The fixed incoming group.</summary>
    public const string IncomingSquad = "Incoming";
}

/// <summary>
/// The saved Squad-planner board — one opaque JSON blob per save, with its version.
/// </summary>
public sealed record SquadPlannerStateDto(
    string Json,
    long Version,
    DateTime UpdatedUtc);

/// <summary>
/// A planner save with the version the client last saw.
/// </summary>
public sealed record SaveSquadPlannerStateRequest(
    string Json,
    long KnownVersion);

/// <summary>
/// Client → backend: which squad members does the page need scores for?
/// The client sends the rendered members it already has.
/// </summary>
public sealed record SquadScoresRequest(
    IReadOnlyList<long> UniqueIds);
