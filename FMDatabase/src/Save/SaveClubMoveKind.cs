namespace FMDatabase.Save;

/// <summary>
/// How a <see cref="SaveClubMove"/> entered the save's join data.
/// </summary>
public enum SaveClubMoveKind
{
    /// <summary>A paid transfer.</summary>
    Transfer,

    /// <summary>A contract ended at its expiry and the free move was recorded.</summary>
    ContractExpired,

    /// <summary>Released rather than taken by an acquirer.</summary>
    Released,

    /// <summary>Left on the game's own decision.</summary>
    Left,

    /// <summary>A loan.</summary>
    Loan,
}
