namespace IxreVia.Contracts.Squad;

/// <summary>The chosen division's Effective CA per club.</summary>
public sealed record LeagueEffectiveCaDto(long DivisionId, string DivisionName, long ClubId,
    IReadOnlyList<LeagueClubBestDto> Best);
