namespace IxreVia.ViewModels.Squad;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// One tab in the squad planner's tactic selector, identifying a game tactic by its position in the
/// game's tactic list so the Planner can switch which tactic it displays and authors against.</summary>
public sealed partial class SquadTacticTab : ObservableObject
{
    /// <summary>Position of this tactic in the game's tactic list, its only identity.</summary>
    public required int Index { get; init; }

    /// <summary>Display label of the tactic.</summary>
    public required string Name { get; init; }

    /// <summary>Whether this tab is the one currently displayed.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
