/*
 * Immutable record of one squad player's appearances, goals, assists and optional rating.
 */
namespace IxreVia.Contracts.Holiday;

public sealed record HolidaySquadPlayerDto(long UniqueId,
    string Name,
    string Position,
    int Starts,
    int Substitutes,
    int Goals,
    int Assists,
    int? RatingX100,
    string? LoanClub = null,
    string? PositionInFull = null);
