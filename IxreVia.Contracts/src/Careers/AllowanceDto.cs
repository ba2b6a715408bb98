namespace IxreVia.Contracts.Careers;

/// <summary>
/// One allowance on one career: how many of this career's free uses are spent, and
/// the ceiling (<see cref="Max"/> null = unlimited). Remaining is DERIVED — a
/// stored copy could drift from what's actually spent.
/// </summary>
public sealed record AllowanceDto(int Used, int? Max)
{
    /// <summary>
    /// Floors at 0 when Used exceeds Max, e.g. Max 3, Used 5 gives 0. A null Max stays null.
    /// </summary>
    public int? Remaining => Max is { } max ? Math.Max(0, max - Used) : null;
}
