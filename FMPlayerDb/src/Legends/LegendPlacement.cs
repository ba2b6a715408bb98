namespace FMPlayerDb.Legends;

/// <summary>
/// One scripted legend: who he is, where he goes, and what he is.
///
/// <para>The name is authored as strings and bound to the save's name ids by
/// <see cref="LegendPlacementBinder"/>; <see cref="NameIds"/> carries that result.</para>
/// </summary>
public sealed record LegendPlacement(
    string Name,                                      // for the report line
    uint HostUid,                                     // the player row that gets overwritten
    IReadOnlyDictionary<string, int> Attributes,      // any subset
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyList<int>? Positions = null,             // null = keep the host's positions
    IReadOnlyList<int>? Personality = null,           // null = keep the host's.
    int? HeightCm = null,
    ulong? TraitMask = null,
    (uint First, uint Last)? NameIds = null,          // the name-table ids for first name and surname, resolved
                                                      // against the save being written
    int? ReputationCap = null);
