namespace FMDatabase;

/// <summary>
/// A person's contract as the database holds it: the club, and the joined, start and expiry
/// dates. A date that is the file's null date (<see cref="FmDate.Null"/>) reads as null; an
/// expiry of null means the deal has no end.
/// </summary>
public sealed record ContractTerms(uint ClubId, DateOnly? JoinedDate, DateOnly? StartDate, DateOnly? ExpiryDate);

/// <summary>One clause of a contract: its type code and its amount.</summary>
public readonly record struct ContractClause(byte Type, uint Value);

/// <summary>
/// The contract block between a person's technical section and biography. It has the shape of
/// the save's contract cluster (<see cref="Save.LiveContractReader"/>): three dates at +0, +5
/// and +9, a zero word at +13 and the club id at +17.
/// </summary>
public static class ContractBlock
{
    private const int StartSlot = 5, ExpirySlot = 9, ZeroSlot = 13, ClubSlot = 17;

    /// <summary>The block's length; the clause list follows it.</summary>
    internal const int Length = 21;

    /// <summary>The block's offset, or null when the region holds none.</summary>
    internal static int? Locate(MappedFile data, int technicalStart, int bioStart)
    {
        ArgumentNullException.ThrowIfNull(data);
        int end = (int)Math.Min(bioStart, data.Length) - Length;
        for (int p = Math.Max(technicalStart, 0); p <= end; p++)
        {
            if (IsDate(data.U32(p)) && IsDate(data.U32(p + StartSlot)) && IsDate(data.U32(p + ExpirySlot))
                && data.U32(p + ZeroSlot) == 0 && data.U32(p + ClubSlot) != 0)
                return p;
        }

        return null;
    }

    /// <summary>The decoded block, or null when there is none.</summary>
    public static ContractTerms? Read(MappedFile data, int technicalStart, int bioStart)
    {
        if (Locate(data, technicalStart, bioStart) is not { } p) return null;
        return new ContractTerms(data.U32(p + ClubSlot), Date(data.U32(p)), Date(data.U32(p + StartSlot)),
            Date(data.U32(p + ExpirySlot)));
    }

    /// <summary>The block's club id (uint.MaxValue for none), or null when there is no block.</summary>
    public static uint? ClubId(MappedFile data, int technicalStart, int bioStart)
        => Read(data, technicalStart, bioStart)?.ClubId;

    private static bool IsDate(uint raw) => raw == FmDate.Null || FmDate.Decode(raw, 1900, 2100) is not null;

    private static DateOnly? Date(uint raw) => raw == FmDate.Null ? null : FmDate.Decode(raw, 1900, 2100);
}

/// <summary>
/// The clause list that follows the contract block: a count byte, then five bytes per clause,
/// the type code and a u32 amount in pounds.
/// </summary>
public static class ContractClauses
{
    private const int EntrySize = 5;

    /// <summary>The clause type of a minimum-fee release clause.</summary>
    private const byte MinimumFeeRelease = 0;

    /// <summary>The clauses, in list order; empty without a contract block or when the list does not fit before the biography.</summary>
    public static IReadOnlyList<ContractClause> Read(MappedFile data, int technicalStart, int bioStart)
    {
        if (ContractBlock.Locate(data, technicalStart, bioStart) is not { } block) return [];
        int countAt = block + ContractBlock.Length;
        if (countAt >= bioStart) return [];
        int count = data[countAt];
        if (countAt + 1 + count * EntrySize > bioStart) return [];

        var clauses = new ContractClause[count];
        for (int k = 0; k < count; k++)
        {
            int entry = countAt + 1 + k * EntrySize;
            clauses[k] = new ContractClause(data[entry], data.U32(entry + 1));
        }

        return clauses;
    }

    /// <summary>The lowest minimum-fee release clause in pounds, or null when the contract has none.</summary>
    public static uint? MinimumFeeReleaseGbp(MappedFile data, int technicalStart, int bioStart)
    {
        uint? lowest = null;
        foreach (var clause in Read(data, technicalStart, bioStart))
            if (clause.Type == MinimumFeeRelease && clause.Value > 0 && (lowest is null || clause.Value < lowest))
                lowest = clause.Value;
        return lowest;
    }
}

/// <summary>
/// A board member's role block, between the technical section and the biography: the date the
/// role began, a role byte and the club id.
/// </summary>
public static class BoardRoleBlock
{
    private const int RoleSlot = 4, ClubSlot = 5, Length = 9;

    /// <summary>The club of the first role block in the region, or null when there is none.</summary>
    public static uint? ClubId(MappedFile data, int technicalStart, int bioStart)
    {
        ArgumentNullException.ThrowIfNull(data);
        int end = (int)Math.Min(bioStart, data.Length) - Length;
        for (int p = Math.Max(technicalStart, 0); p <= end; p++)
        {
            uint club = data.U32(p + ClubSlot);
            if (FmDate.Decode(data.U32(p), 1900, 2100) is not null && data[p + RoleSlot] is > 0 and < 32
                && club is not (0 or uint.MaxValue))
                return club;
        }

        return null;
    }
}
