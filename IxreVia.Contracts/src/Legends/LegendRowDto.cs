namespace IxreVia.Contracts.Legends;

/// <summary>
/// One resolved Legends name as the request composer sees it: the
/// Legends identity answer on the live save's roster, plus which host would
/// carry that player and the preview context.
/// </summary>
public sealed record LegendRowDto(
    string Name,
    string HomeClub,
    bool FreeAgent,
    int CurrentAbility,
    int PotentialAbility,
    uint? HostUid,
    string? HostName,
    int? HostAge,
    int? HostCurrentAbility,
    int? HostReputation,
    string? HostPosition,
    bool HostIsSquadMember,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> Problems,
    // Player-profile position/nation are shown even when the row isn't
    // placeable (HostUid null): they're the Legend-owned identity data from
    // the save's own roster, not host-attribution, so they don't need a host
    // to be found. Blank/null when the name is not resolved.
    string Position = "",
    string? Nation = null,
    // The Legends pool's own age for this resolved identity, or null when
    // not placeable. Distinct from HostAge above, which is the host squad
    // member's age.
    int? Age = null,
    // Whether the resolved Legend carries a captured source portrait;
    // false when not placeable.
    bool HasPortrait = false)
{
    /// <summary>Whether the queue would place this row as-is: names a live
    /// Legends identity and has a host to carry it.</summary>
    public bool CanPlace => HostUid != null;
}
