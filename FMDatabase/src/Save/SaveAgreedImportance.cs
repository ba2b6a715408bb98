namespace FMDatabase.Save;

/// <summary>A record in the <c>AgreedPlayerImportanceList</c> table: the agreed importance tier
/// for a person, with the contract dates and weekly wage the record carries.</summary>
/// <param name="Offset">Save-file offset of the record (the start of its marker).</param>
/// <param name="Code">The raw importance byte.</param>
/// <param name="Importance">The importance byte as a named <see cref="AgreedPlayerImportance"/>,
/// <c>null</c> when the byte has no name.</param>
/// <param name="PreviousCode">The raw previous importance byte.</param>
/// <param name="Previous">The previous importance byte as a named
/// <see cref="AgreedPlayerImportance"/>, <c>null</c> when the byte has no name.</param>
/// <param name="ContractExpiry">The contract's expiry, <c>null</c> for an open-ended record.</param>
/// <param name="ContractStart">The contract's start date.</param>
/// <param name="WageGbpPerWeek">The weekly wage the club pays the player, in GBP, read from the
/// record's tail. <c>null</c> when the tail check fails or the wage is zero or above
/// 2,000,000.</param>
public sealed record SaveAgreedImportance(long Offset, byte Code, AgreedPlayerImportance? Importance,
    byte PreviousCode, AgreedPlayerImportance? Previous, DateOnly? ContractExpiry, DateOnly? ContractStart,
    int? WageGbpPerWeek = null)
{
    /// <summary>The team the contract is available for, <c>null</c> for the 4294967295 "no team"
    /// value.</summary>
    public uint? AvailableForTeam { get; init; }

    /// <summary>Whether the record carries the open-ended expiry value instead of a dated
    /// expiry.</summary>
    public bool OpenEnded { get; init; }

    /// <summary>The contract listing read at the record's offset, <c>null</c> when none is
    /// found.</summary>
    public SaveContractListing? Listing { get; init; }
}
