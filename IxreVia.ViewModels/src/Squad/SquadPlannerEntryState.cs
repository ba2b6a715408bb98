namespace IxreVia.ViewModels.Squad;

/// <summary>
/// A player standing on the board for one slot, as read from the saved state.
/// </summary>
public sealed class SquadPlannerEntryState
{
    /// <summary>
    /// Flags missing from the saved state stay false, and Index stays 0.
    /// </summary>
    public bool IsFuture { get; set; }
    public bool IsTransfer { get; set; }
    public bool IsYouthTarget { get; set; }
    public int Index { get; set; }

    /// <summary>
    /// The player this row refers to, or <c>null</c> when the row has no player.
    /// </summary>
    public long? UniqueId { get; set; }
    public bool IsManual { get; set; }
    public bool IsFutureSeason { get; set; }
    public bool IsProspect { get; set; }
    public bool IsRetraining { get; set; }
}
