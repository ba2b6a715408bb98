/*
 * Immutable record linking a position key and a club to one player and an int EffectiveCa.
 */
namespace IxreVia.Contracts.Squad;

public sealed record LeagueClubBestDto(
    string PositionKey, long ClubId, string ClubName,
    long UniqueId, string PlayerName, int EffectiveCa);
