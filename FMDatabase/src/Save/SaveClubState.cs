namespace FMDatabase.Save;

/// <summary>One club's values read from a save. The budget fields are present only if the record carried
/// them.</summary>
public sealed record SaveClubState(
    uint ClubId,
    uint Ordinal,
    int Reputation,
    long BalanceGbp,
    long? TransferBudgetGbp = null,
    long? WageBudgetGbp = null,
    long? TransferBudgetAt = null) {
    /// <summary>
    /// The opening and remaining transfer budget offsets sit four bytes apart.
    /// </summary>
    public const int OpeningTransferBudgetOffset = 1;
    public const int TransferBudgetLeftOffset = 5;
}

/// <summary>Decode-quality counters for reading club state from a save</summary>
public sealed record SaveClubStateCounts(int Landmarks, int WithoutIdentity, int OutOfRange, int RepeatedClubs);
