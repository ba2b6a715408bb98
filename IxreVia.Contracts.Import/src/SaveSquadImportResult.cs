/*
 * Holds the managed-club, squad and player-mapping counts produced by a save squad import.
 */
namespace IxreVia.Contracts.Import;

public sealed record SaveSquadImportResult(int ManagedClubs, int Squads, int PlayerMappings);
