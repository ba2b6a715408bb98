/*
 * Builds typed bindings from a SquadPlannerViewModel source to each of its command properties, for
 * page code to attach to controls. The property is named in a lambda rather than a string path, so
 * the binding context must be a SquadPlannerViewModel for the command to resolve.
 */
using Microsoft.Maui.Controls;
using IxreVia.ViewModels.Squad;
using IxreVia.ViewModels;
using Radzen;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Views;

public partial class SquadPlannerPage : ContentPage {

    /// <summary>
    /// Each call returns a new binding, so controls never share one instance; the static lambda
    /// captures no state.
    /// </summary>
    internal static BindingBase CreateDropTargetCommandBinding() =>
        Binding.Create(static (SquadPlannerViewModel source) => source.DropTargetCommand);

    internal static BindingBase CreateStopMonitoringPlayerCommandBinding() =>
        Binding.Create(static (SquadPlannerViewModel source) => source.StopMonitoringPlayerCommand);

    internal static BindingBase CreateOpenMonitoredCommandBinding() =>
        Binding.Create(static (SquadPlannerViewModel source) => source.OpenMonitoredCommand);

    internal static BindingBase CreateCopyProfileCommandBinding() =>
        Binding.Create(static (SquadPlannerViewModel source) => source.CopyProfileCommand);

    internal static BindingBase CreateCopyMonitoredCommandBinding() =>
        Binding.Create(static (SquadPlannerViewModel source) => source.CopyMonitoredCommand);

    /// <summary>
    /// To bind a further command, add a method of this same form naming that view-model property.
    /// </summary>
    internal static BindingBase CreateShowLeagueSpreadCommandBinding() =>
        Binding.Create(static (SquadPlannerViewModel source) => source.ShowLeagueSpreadCommand);
}
