/*
 * Contract for a squad row's owner: it lays out a row Grid from five views, supplies the rows'
 * commands, and decides through CanRemoveRow whether an entry may be removed.
 */
using System.Windows.Input;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Controls;

namespace FMDbApp.Controls;

internal interface ISquadRowHost
{
    Grid BuildRow(View name, View age, View column1, View column2, View actions);
    ICommand AssignCommand { get; }
    ICommand OpenPlayerCommand { get; }
    ICommand ClearEntryCommand { get; }
    ICommand ToggleProspectCommand { get; }
    ICommand ToggleFutureSeasonCommand { get; }
    bool CanRemoveRow(SquadSlotEntry entry);
}
