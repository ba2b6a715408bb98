using System.Collections.Generic;

namespace FMDatabase.Save;

/// <summary>One slot's knowledge of a committed swap's participant: the UID
/// the live record carries, the row it lands on, its live offset, its team
/// anchors and registrations, and the two contract markers - join day and
/// free agency - each nullable.</summary>
public sealed record PlayerSwapSide(
    uint Uid,
    uint RowIndex,
    long LiveOffset,
    uint TeamKey,
    uint Club,
    SaveTeamRecord Team,
    long ListEntry,
    uint RegisteredTeam,
    IReadOnlyList<long> Registrations,
    IReadOnlyList<long> StatusEntries,
    long? JoinDate,
    long? AvailableFor);

/// <summary>A committed transfer's two UIDs, pinned as a pair.</summary>
public sealed record PlayerSwapPair(uint UidA, uint UidB);
