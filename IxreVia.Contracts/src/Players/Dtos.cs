/*
 * Immutable records carry player data by value: per-season snapshots, attribute maps keyed by
 * name, a list of unique ids to project, and per-player projection results.
 */
namespace IxreVia.Contracts.Players;

using System.Collections.Generic;

public sealed record PlayerSnapshotDto(
    string Season,
    string GameDate,
    int Age,
    int CurrentAbility,
    string Club);

public sealed record SeasonAttributesDto(
    long UniqueId,
    string Season,
    IReadOnlyDictionary<string, int> Attributes,
    int CurrentAbility,
    int PotentialAbility,
    int Age);

public sealed record ProjectPlayersRequest(
    IReadOnlyList<long> UniqueIds);

/// <summary>
/// Returns current and projected ability side by side, plus a name-to-value attribute map.
/// </summary>
public sealed record ProjectedPerspectiveDto(
    long UniqueId,
    int CurrentAbility,
    int ProjectedAbility,
    bool IsProjected,
    IReadOnlyDictionary<string, int> Attributes);
