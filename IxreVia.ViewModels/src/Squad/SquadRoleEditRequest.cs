using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Surfaces an intent to edit a single squad slot's instruction for one
/// phase in place. The ViewModel emits this request; the dialog layer
/// presents the editor under the given title.
/// </summary>
public sealed record SquadRoleEditRequest(
    SquadSlot Slot,
    ScoringPhase Phase,
    string Title);
