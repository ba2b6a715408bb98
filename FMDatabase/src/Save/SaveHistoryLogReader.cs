namespace FMDatabase.Save;

/// <summary>One cash transfer deal.</summary>
public sealed record SaveTransferDeal(
    DateOnly Date, uint? SellerTeam, uint? BuyerTeam, long Fee, long PartFee, uint Role)
{
    /// <summary>True for role 1.</summary>
    public bool IsPlayer => Role == 1;
}

/// <summary>A player leaving a club.</summary>
public sealed record SaveClubExit(DateOnly Date, uint Team, uint Reason);

/// <summary>A loan; <c>Person</c> may be unknown.</summary>
public sealed record SaveLoan(DateOnly Date, uint BorrowerTeam, uint ParentTeam, uint? Person);

/// <summary>Transfer, club exit and loan history read from a save.</summary>
public sealed record SaveHistoryLog(
    IReadOnlyList<SaveTransferDeal> Deals,
    IReadOnlyList<SaveClubExit> Exits,
    IReadOnlyList<SaveLoan> Loans);
