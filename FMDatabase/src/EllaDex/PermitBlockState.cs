namespace FMDatabase.EllaDex;

/// <summary>
/// The permit blocks strung between the eight-entry band and the advanced-rules band in a
/// workbook's rule table.
/// </summary>
public enum PermitBlockState
{
    /// <summary>No header matched, in either read.</summary>
    Absent,

    /// <summary>The header matched in both reads and every value slot is blank.</summary>
    Empty,

    /// <summary>Both header copies matched and a value slot carries data.</summary>
    Configured,
}
