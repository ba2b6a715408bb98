namespace FMDatabase;

/// <summary>
/// In-memory placement data for a nation used by NationForeign rule resolution.
/// </summary>
public readonly record struct NationPlacement(
    int NationId,
    int ContinentId,
    int RegionId,
    int? EconomicTier = null);
