using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Everything the assignment sidebar needs to show one squad slot's detail: the live configuration (position, role, phase), who's in it and who else is ranked.
///</summary>
/// <param name="IsFuture">The slot ranks the next intake rather than the current one.</param>
/// <param name="IsTransfer">The slot is a transfer-target slot.</param>
/// <param name="ExtraColumns">Extra stat columns shown beside the slot's own.</param>
public sealed record SquadAssignmentRequest(
    SquadSlotEntry Entry,
    string Title,
    SquadPositionOption Position,
    SquadRoleOption Role,
    ScoringPhase Phase,
    SquadPlannerPlayer? CurrentPlayer,
    IReadOnlyList<SquadPlannerPlayer> Players,
    bool IsFuture,
    bool IsTransfer,
    SquadStatColumnPair? ExtraColumns)
{
    /// <summary>
    /// Whether the table reflects the configuration rather than who's already in the slot; starts as <see cref="IsFuture"/>.
    ///</summary>
    public bool Projected { get; init; } = IsFuture;

    /// <summary>How figures are shown; full by default.</summary>
    public FigureFormat Figures { get; init; } = FigureFormat.Full;
}
