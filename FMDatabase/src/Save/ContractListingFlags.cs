using System;

namespace FMDatabase.Save;

/// <summary>
/// The contract-listing flags held on a squad slot.
/// </summary>
[Flags]
public enum ContractListingFlags : byte
{
    /// <summary>
    /// No member uses bit 0x04, so that bit shows only as an unnamed value.
    /// </summary>
    None = 0,

    /// <summary>Available for transfer (bit 0x01).</summary>
    TransferListed = 0x01,

    /// <summary>Available for loan (bit 0x02).</summary>
    LoanListed = 0x02,

    /// <summary>Has asked to leave (bit 0x08).</summary>
    AskedToLeave = 0x08,
}
