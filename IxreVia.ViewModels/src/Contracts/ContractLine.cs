namespace IxreVia.ViewModels.Contracts;

/// <summary>
/// One club player whose contract expires within the planning horizon, flattened
/// for display. Urgency is carried as its wire int.
///
/// The optional grid fields (<see cref="Age"/> through <see cref="PositionKey"/>)
/// carry what the squad grid already holds per row. They default to null.
/// </summary>
public sealed record ContractLine(
    long Id,
    string Name,
    string Label,
    DateOnly Ends,
    int Urgency,
    bool IsYouth = false,
    bool IsKept = true,
    int? Age = null,
    long? WageGbpPerWeek = null,
    int? RoleCa = null,
    bool IsStrong = false,
    string? PositionKey = null);
