namespace FMDatabase.Save;

/// <summary>
/// Reads the contract-listing flags of a record, and the listing date from its tail when that resolves.
/// </summary>
public static class ContractListingReader
{
    /// <summary>The offset of the listing flags within a record; bit 3 (8) is asked-to-leave.</summary>
    public const int FlagsSlot = 19;

    public const int TailListedSlot = FlagsSlot + 1;

    // Bits 2 and 4.
    public const byte ForeignBits = (1 << 2) | (1 << 4);

    // A zero at slot 16 or 255 at slot 18 means the record is not read.
    private const int TierSlot = 16;

    private const int StatusSlot = 18;

    /// <summary>
    /// The listing for one record, or null when the record lies outside the save, carries either culled value,
    /// or has bit 2 or 4 of its flags set. ListedOn is null when the record's tail does not resolve.
    /// </summary>
    public static SaveContractListing? Read(MappedFile save, long record)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Slot 19 is the furthest byte read directly, so this check also keeps slots 16 and 18 in
        // range.
        if (record < 0 || record + FlagsSlot >= save.Length)
        {
            return null;
        }

        byte flags = save[record + FlagsSlot];
        if (save[record + TierSlot] == 0 || save[record + StatusSlot] == 255 || (flags & TailListedSlot) != 0)
        {
            return null;
        }

        DateOnly? listedOn = null;
        long? tail = AgreedImportanceReader.TailAt(save, record);
        if (tail is { } value)
        {
            // The listing date is the word 20 bytes past the tail.
            listedOn = AgreedImportanceReader.DecodeDate(save.U32(value + 20));
        }

        return new SaveContractListing(flags, listedOn);
    }
}

/// <summary>
/// The listing flags, with the date from the record's tail when it resolves.
/// </summary>
public sealed record SaveContractListing(byte Flags, DateOnly? ListedOn)
{
    /// <summary>
    /// Only bits 0, 1 and 3 are named. Flags 0x29 give 0x09, which is transfer-listed and
    /// asked-to-leave.
    /// </summary>
    public ContractListingFlags Named => (ContractListingFlags)(Flags & (1 | 2 | 8));

    public bool IsTransferListed => (Flags & 1) != 0;

    public bool IsLoanListed => (Flags & 2) != 0;

    public bool HasAskedToLeave => (Flags & 8) != 0;
}
