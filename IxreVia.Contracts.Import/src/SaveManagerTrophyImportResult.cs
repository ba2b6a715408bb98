/*
 * Holds the manager and trophy counts produced by a save trophy import.
 */
namespace IxreVia.Contracts.Import;

public sealed record SaveManagerTrophyImportResult(int Managers, int Trophies);
