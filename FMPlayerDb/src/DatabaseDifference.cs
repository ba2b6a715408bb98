namespace FMPlayerDb;

/// <summary>One per-row value difference between two FMPlayerDB databases.</summary>
public sealed record DatabaseDifference(string Table, string Key, string Column,
                                        string? Left, string? Right)
{
    /// <summary>
    /// Null sides print as "&lt;null&gt;" so they stay distinct from empty strings.
    /// </summary>
    public override string ToString() => $"{Table}[{Key}].{Column}: left={Left ?? "<null>"} right={Right ?? "<null>"}";
}
