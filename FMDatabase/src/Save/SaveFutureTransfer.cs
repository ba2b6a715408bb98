namespace FMDatabase.Save;

/// <summary>
/// A transfer already agreed in the save: the player, the buying club, and
/// the dates of agreement, transfer and contract expiry.
/// </summary>
public sealed record SaveFutureTransfer(
    uint Uid, uint ClubId,
    DateOnly AgreedOn, DateOnly TransferDate, DateOnly ContractExpiry);
