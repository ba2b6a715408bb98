namespace IxreVia.Contracts.Import;

/// <summary>The division a club plays in: the competition, in the season it was read for.</summary>
public readonly record struct ClubDivision(uint CompetitionId, int Season);
