using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Staff;

/// <summary>One staff attribute: the column it reads and the heading it gets.</summary>
/// <param name="Property">The column it reads.</param>
/// <param name="Label">The heading it gets.</param>
public sealed record StaffAttribute(string Property, string Label);
