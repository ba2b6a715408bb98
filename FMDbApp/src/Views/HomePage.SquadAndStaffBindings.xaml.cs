/*
 * Builds compiled, typed bindings for the home page's squad and staff area. Each one is a static
 * factory that returns a BindingBase made from a lambda over its source type. Most read from
 * HomeViewModel. The last four read from a single HubDepartment instead of the page's view model.
 * The four tiles bind one shared OpenCommand, and each tile differs only in the parameter binding
 * that sits beside it.
 */
using FMDbApp.ViewModels;
using System.Windows.Input;

// The [RelayCommand] properties are bound typed as ICommand: the binding generator reads a command
// it cannot see (another generator makes it) as ICommand, and its interceptor only applies when the
// lambda returns that type.
namespace FMDbApp.Views;

public partial class HomePage : ContentPage
{
    // Youth warning
    internal static BindingBase HasYouthWithoutPlanBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.HasYouthWithoutPlan);

    internal static BindingBase YouthWarningTipBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.YouthWarningTip);

    // Targets figure
    internal static BindingBase TargetsTextBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.TargetsText);

    internal static BindingBase TargetsLinesBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.TargetsLines);

    // Squad contracts figure
    internal static BindingBase SquadContractsTextBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.SquadContractsText);

    internal static BindingBase SquadContractsLinesBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.SquadContractsLines);

    // Squad planner tile
    internal static BindingBase SquadPlannerCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.OpenCommand);

    /// <summary>
    /// Gives the shared OpenCommand this tile's SquadPlanner value as its parameter. The Scouting,
    /// Stats and Intake tiles bind the same command, so this value is all that sets this tile
    /// apart.
    /// </summary>
    internal static BindingBase SquadPlannerParameterBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.SquadPlanner);

    // Scouting tile
    internal static BindingBase ScoutingCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.OpenCommand);

    internal static BindingBase ScoutingParameterBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Scouting);

    // Stats tile
    internal static BindingBase StatsCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.OpenCommand);

    internal static BindingBase StatsParameterBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.StatsTile);

    // Intake tile
    internal static BindingBase IntakeButtonTextBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.IntakeButtonText);

    /// <summary>
    /// This is the same OpenCommand the other three tiles use. IntakeParameterBinding below makes
    /// the intake value its parameter.
    /// </summary>
    internal static BindingBase IntakeCommandBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => (ICommand)vm.OpenCommand);

    internal static BindingBase IntakeParameterBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Intake);

    internal static BindingBase HasIntakeNewsBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.HasIntakeNews);

    // Staff section
    internal static BindingBase StaffLeagueTextBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.StaffLeagueText);

    /// <summary>
    /// Binds the department collection. The bindings below take one HubDepartment as their source,
    /// so they resolve only where the binding context is a single department.
    /// </summary>
    internal static BindingBase DepartmentsBinding() =>
        BindingBase.Create(static (HomeViewModel vm) => vm.Departments);

    // Department item template
    internal static BindingBase DepartmentTipBinding() =>
        BindingBase.Create(static (HubDepartment dept) => dept.Tip);

    internal static BindingBase DepartmentNameBinding() =>
        BindingBase.Create(static (HubDepartment dept) => dept.Name);

    /// <summary>
    /// The two bounds bindings read their values straight from HubDepartment's properties. Any
    /// change to how the bounds are derived belongs there, not here.
    /// </summary>
    internal static BindingBase DepartmentAfterTargetsBoundsBinding() =>
        BindingBase.Create(static (HubDepartment dept) => dept.AfterTargetsBounds);

    internal static BindingBase DepartmentFillBoundsBinding() =>
        BindingBase.Create(static (HubDepartment dept) => dept.FillBounds);
}
