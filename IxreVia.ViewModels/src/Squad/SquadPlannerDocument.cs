namespace IxreVia.ViewModels.Squad;

/// <summary>The Squad Planner's persisted state.</summary>
public sealed class SquadPlannerDocument
{
    /// <summary>The chosen columns.</summary>
    public SquadPlannerColumnsState? Columns { get; set; }

    /// <summary>Whether the peak chart plots the clubs' own targets as well as the squad.</summary>
    public bool PeakChartIncludesTargets { get; set; }

    /// <summary>The selected native tactic at authoring time, used only to reselect its plan.</summary>
    public int? ActiveTacticIndex { get; set; }

    /// <summary>The plan currently displayed.</summary>
    public List<SquadPlannerSlotState> Slots { get; set; } = [];

    /// <summary>Every player's identity at authoring time, so removals remain detectable after reload.</summary>
    public List<long> KnownPlayers { get; set; } = [];

    /// <summary>Every saved alternative, including the <see cref="Slots"/> displayed formation.</summary>
    public List<SquadPlannerTacticPlanState> TacticPlans { get; set; } = [];
}

/// <summary>One native tactic's saved plan. The native tactic is the single source of truth for name and
/// shape and the plan is matched to it by index; the saved name is display-only.</summary>
public sealed class SquadPlannerTacticPlanState
{
    /// <summary>Matches the plan to its native tactic by its position in the game's tactic list.</summary>
    public int TacticIndex { get; set; }

    /// <summary>Informational name recorded at save time. Not used to match the plan to its native tactic.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The displayed formation at save time.</summary>
    public List<SquadPlannerSlotState> Slots { get; set; } = [];
}
