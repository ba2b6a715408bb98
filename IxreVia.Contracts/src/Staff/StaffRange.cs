namespace IxreVia.Contracts.Staff;

/// <summary>
/// One column's bounds.
/// </summary>
public sealed record StaffRange(string? Column, double? Min, double? Max);
