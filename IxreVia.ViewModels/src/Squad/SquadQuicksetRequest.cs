using System.Linq;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Surfaces an intent to assign a coherent set of instructions for a phase
/// from a formation. The ViewModel emits this request together with the key
/// of the currently applied formation, if any; a downstream dialog presents
/// the available formations.
/// </summary>
public sealed record SquadQuicksetRequest(
    ScoringPhase Phase,
    string? CurrentFormationKey);
