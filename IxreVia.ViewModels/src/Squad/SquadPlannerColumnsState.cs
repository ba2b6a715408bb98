namespace IxreVia.ViewModels.Squad;

/// <summary>
/// The planner's column selections, as saved.
/// </summary>
public sealed class SquadPlannerColumnsState
{
    /// <summary>
    /// The first column's selection.
    /// </summary>
    public string First { get; set; } = string.Empty;

    /// <summary>
    /// The second column's selection.
    /// </summary>
    public string Second { get; set; } = string.Empty;

    /// <summary>
    /// The first transfer column's selection - blank until picked.
    /// </summary>
    public string? TransferFirst { get; set; }

    /// <summary>
    /// The second transfer column's selection - blank until picked.
    /// </summary>
    public string? TransferSecond { get; set; }
}
