/*
 * Supplies the page with ready-made bindings to properties and commands of a
 * SquadPlannerViewModel. Each static method passes a lambda over the view model to Binding.Create,
 * so the bound member is named in code and checked by the compiler rather than written as a path
 * string. The methods hold no state and can be called in any order. The view model itself comes
 * from the binding's source at runtime.
 */
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace FMDbApp.Views;

public partial class SquadPlannerPage
{
    internal static BindingBase OtherPhaseBinding(BindingExtension extension)
    {
        // This is the only binding here that passes on the converter from the given extension, so
        // a converter set in markup changes how OtherPhase is shown. With a null converter the
        // value flows through unchanged.
        return Binding.Create(static (SquadPlannerViewModel source) => source.OtherPhase, converter: extension.Converter);
    }

    internal static BindingBase RequestAutoPickCommandBinding(BindingExtension extension)
    {
        // The lambda is static, so it captures no page or extension state. It only reads the
        // command from whichever view model is the source.
        return Binding.Create(static (SquadPlannerViewModel source) => source.RequestAutoPickCommand);
    }

    internal static BindingBase RequestClearSelectionsCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.RequestClearSelectionsCommand);
    }

    internal static BindingBase IsLoadingBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.IsLoading);
    }

    internal static BindingBase SlotsBinding(BindingExtension extension)
    {
        // Slots, PhaseKey and Columns are bound as plain values with no converter, so any shaping
        // of them happens in the view model or in the control that consumes them.
        return Binding.Create(static (SquadPlannerViewModel source) => source.Slots);
    }

    internal static BindingBase PhaseKeyBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.PhaseKey);
    }

    internal static BindingBase ColumnsBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.Columns);
    }

    internal static BindingBase RequestAssignCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.RequestAssignCommand);
    }

    internal static BindingBase OpenPlayerCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.OpenPlayerCommand);
    }

    internal static BindingBase ClearEntryCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.ClearEntryCommand);
    }

    internal static BindingBase ToggleProspectEntryCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.ToggleProspectEntryCommand);
    }

    internal static BindingBase ToggleFutureSeasonEntryCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.ToggleFutureSeasonEntryCommand);
    }

    internal static BindingBase EditRoleCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.EditRoleCommand);
    }

    internal static BindingBase ShowLeagueSpreadCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.ShowLeagueSpreadCommand);
    }

    internal static BindingBase SelectSlotCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.SelectSlotCommand);
    }

    internal static BindingBase MovePlayerToSlotCommandBinding(BindingExtension extension)
    {
        return Binding.Create(static (SquadPlannerViewModel source) => source.MovePlayerToSlotCommand);
    }

    internal static BindingBase SelectedSlotBinding(BindingExtension extension)
    {
        // The selected slot is bound on its own, apart from SelectSlotCommand and
        // MovePlayerToSlotCommand. The selection state and the commands that act on it each update
        // through their own source property.
        return Binding.Create(static (SquadPlannerViewModel source) => source.SelectedSlot);
    }
}
