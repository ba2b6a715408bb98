using System.Collections.Generic;

namespace FMDatabase.Save;

/// <summary>
/// The save's resolved club membership: the club for each player uid and for each
/// club code, with counts of the codes seen, accepted and rejected, the players
/// placed and unplaced, and the source each accepted code came from.
/// </summary>
public sealed record SaveClubMembership(
    IReadOnlyDictionary<uint, uint> ClubByUid,
    IReadOnlyDictionary<uint, uint> ClubByCode,
    int CodesSeen,
    int CodesAccepted,
    int CodesRejected,
    int PlayersPlaced,
    int PlayersUnplaced,
    int CodesFromTeamLists = 0,
    int CodesFromOrdering = 0,
    int CodesFromClubRecords = 0,
    int CodesFromContracts = 0)
{
    /// <summary>
    /// Uids recorded as free agents. Like the other uid lists, it is empty rather than null when no
    /// initializer sets it.
    /// </summary>
    public IReadOnlyCollection<uint> FreeAgentUids { get; init; } = [];

    /// <summary>
    /// Uids whose code was placed by the ordering fallback.
    /// </summary>
    public IReadOnlyCollection<uint> UidsPlacedByOrdering { get; init; } = [];

    /// <summary>
    /// Uids whose code was placed on a club's record.
    /// </summary>
    public IReadOnlyCollection<uint> UidsPlacedByClubRecord { get; init; } = [];

    /// <summary>
    /// Uids whose code was placed by the contract-vote prepass.
    /// </summary>
    public IReadOnlyCollection<uint> UidsPlacedByContractVote { get; init; } = [];

    /// <summary>
    /// Club-record uids the vote prepass had evidence for, and how many of those named
    /// the prepass's winner. Full agreement is <c>Agreeing = Checked</c>.
    /// </summary>
    public int ClubRecordCodesCheckedAgainstVote { get; init; }

    /// <summary>
    /// Pairs with ClubRecordCodesCheckedAgainstVote. Both default to zero, so an agreement ratio
    /// taken from the two is undefined when nothing was checked.
    /// </summary>
    public int ClubRecordCodesAgreeingWithVote { get; init; }
}
