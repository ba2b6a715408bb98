/*
 * Lets one list show competition cards plus an add tile: AddCompetitionTile carries the tracker
 * view model, and the selector below chooses the add-tile template by item type.
 */
using IxreVia.ViewModels.Competitions;

namespace FMDbApp.Views;

public partial class CompetitionTrackerPage : ContentPage
{
}

public sealed class AddCompetitionTile
{
    public AddCompetitionTile(CompetitionTrackerViewModel board)
    {
        Board = board;
    }

    public CompetitionTrackerViewModel Board { get; }
}

// Picks the add tile for the trailing cell and the card template for the rest.
public sealed class CustomBoardTemplateSelector : DataTemplateSelector
{
    public DataTemplate? CardTemplate { get; set; }
    public DataTemplate? AddTileTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        var template = item is AddCompetitionTile ? AddTileTemplate : CardTemplate;
        // An unset template throws only when an item needing it is first selected, not when the
        // selector is built.
        if (template is null)
            throw new InvalidOperationException("CustomBoardTemplateSelector needs both of its templates set.");
        return template;
    }
}
