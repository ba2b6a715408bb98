using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Surfaces an intent to import settings from one of the given saved tactics.
/// The ViewModel emits this request; a downstream dialog lets the user pick
/// from the tactics and applies the choice.
/// </summary>
public sealed record SquadTacticImportRequest(
    IReadOnlyList<SavedTacticChoice> Tactics);
