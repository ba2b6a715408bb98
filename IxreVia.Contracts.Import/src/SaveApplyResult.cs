using System;

namespace IxreVia.Contracts.Import;

/// <summary>
/// What applying a save to the database did, counted step by step.
/// </summary>
/// <remarks>
/// Every count after <see cref="Elapsed"/> defaults to zero so that a step
/// which did not run reports nothing rather than needing to be named.
/// </remarks>
public sealed record SaveApplyResult(
    int IndexRows,
    int LiveRecords,
    int Resolved,
    int Unresolved,
    int Updated,
    int NotInDatabase,
    int DatesApplied,
    int Inserted,
    int InsertedNamed,
    TimeSpan Elapsed,
    DateOnly? GameDate = null,
    int AgesComputed = 0,
    int InsertedWithBio = 0,
    int NationsUpdated = 0,
    int NationsRejected = 0,
    int PersonalityUpdated = 0,
    int AppearanceApplied = 0,
    int DuplicateNewgenUids = 0,
    int ClubsUpdated = 0,
    int ClubsPlaced = 0,
    int ClubCodesAccepted = 0,
    int ClubCodesRejected = 0,
    int ClubsFromChangeset = 0,
    int NonPlayersSkipped = 0,
    bool SaveNameTablesUsed = false,
    int ContractJoinDatesApplied = 0,
    int DivisionsUpdated = 0,
    int WagesUpdated = 0,
    int ContractsUpdated = 0,
    int RetirementsMarked = 0,
    int ContestedBioBlocks = 0,
    int ClubCodesFromTeamLists = 0,
    int ClubsCleared = 0,
    int DatesFromLiveRecord = 0,
    int CreatedIdentitiesRefreshed = 0,
    int ReusedIdentitiesRepaired = 0,
    bool RetirementTableFound = false,
    int ClubCodesFromOrdering = 0,
    int InternationalCapsUpdated = 0,
    int ClubCodesFromClubRecords = 0,
    int ClubRecordCodesCheckedAgainstVote = 0,
    int ClubRecordCodesAgreeingWithVote = 0,
    int ClubCodesFromContracts = 0,
    int LoansRead = 0,
    int InterestReportsRead = 0,
    int InterestVerdictsRead = 0,
    int WagesFromEarlierReaderCleared = 0)
{
    /// <summary>The scouting reports read from the save.</summary>
    public int ScoutReportsFound => InterestReportsRead;

    /// <summary>The club codes named from contracts.</summary>
    public int ClubCodesNamedFromContracts => ClubCodesFromContracts;

    /// <summary>The loans read from the save.</summary>
    public int LoansFound => LoansRead;

    /// <summary>The club codes read from club records.</summary>
    public int ClubCodesReadFromClubRecords => ClubCodesFromClubRecords;

    /// <summary>Whether the save's retirement table was found.</summary>
    public bool RetirementsRead => RetirementTableFound;

    /// <summary>The reused identities that were repaired.</summary>
    public int ReusedUidsRenamed => ReusedIdentitiesRepaired;

    /// <summary>The created identities that were refreshed.</summary>
    public int CreatedIdentitiesFollowedTheBlock => CreatedIdentitiesRefreshed;

    /// <summary>The dates taken from the live record.</summary>
    public int DatesTakenFromTheSave => DatesFromLiveRecord;

    /// <summary>The biography blocks that were contested.</summary>
    public int BioBlocksContested => ContestedBioBlocks;

    /// <summary>The club codes inferred from team lists.</summary>
    public int ClubCodesInferredFromTeamLists => ClubCodesFromTeamLists;

    /// <summary>The club codes inferred from ordering.</summary>
    public int ClubCodesInferredFromOrdering => ClubCodesFromOrdering;

    /// <summary>The retirements marked.</summary>
    public int RetirementsFound => RetirementsMarked;

    /// <summary>Updated contracts as a share of updated records.</summary>
    public double ContractsUpdatedPercent =>
        Updated != 0 ? 100d * ContractsUpdated / Updated : 0d;

    /// <summary>Updated wages as a share of updated records.</summary>
    public double WagesUpdatedPercent =>
        Updated != 0 ? 100d * WagesUpdated / Updated : 0d;

    /// <summary>Updated international caps as a share of updated records.</summary>
    public double InternationalCapsUpdatedPercent =>
        Updated != 0 ? 100d * InternationalCapsUpdated / Updated : 0d;

    /// <summary>The contract join dates applied.</summary>
    public int ContractsRefreshed => ContractJoinDatesApplied;

    /// <summary>Whether the save's own name tables were used.</summary>
    public bool UsedSaveNameTables => SaveNameTablesUsed;

    /// <summary>Changed clubs as a share of placed clubs.</summary>
    public double ClubsChangedPercent =>
        ClubsPlaced != 0 ? 100d * ClubsUpdated / ClubsPlaced : 0d;

    /// <summary>The duplicate records dropped.</summary>
    public int DroppedDuplicateRecords => DuplicateNewgenUids;

    /// <summary>Resolved records as a share of live records.</summary>
    public double ResolvedPercent =>
        LiveRecords != 0 ? 100d * Resolved / LiveRecords : 0d;

    /// <summary>Accepted nations as a share of all nations considered.</summary>
    public double NationsAcceptedPercent =>
        NationsUpdated + NationsRejected != 0
            ? 100d * NationsUpdated / (NationsUpdated + NationsRejected)
            : 0d;
}
