/*
 * Builds the Microsoft MAUI bindings used by the player information page, each a new Binding that
 * carries only a property path, so it resolves against whatever BindingContext the target element
 * inherits. The phase bindings expect a per-row context with Position, Role, PositionKey and
 * RoleName, while the attribute and history bindings expect page-level properties. Because each
 * call creates a fresh object, every target gets its own binding.
 */
using FMDbApp.ViewModels;
using FMTools;
using FMTools.Models;
using Microsoft.Maui.Controls;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;

#nullable enable
namespace FMDbApp.Views;

public partial class PlayerInformationPage : ContentPage
{
    // Tactic fit phase rows (source: TacticFitPhase)

    internal static BindingBase PhasePositionValueBinding() => new Binding("Position.Value") { FallbackValue = 0d };

    /// <summary>
    /// When Position or Max cannot be resolved, this falls back to integer zero, while the Value
    /// binding above falls back to double zero.
    /// </summary>
    internal static BindingBase PhasePositionMaxBinding() => new Binding("Position.Max") { FallbackValue = 0 };

    /// <summary>
    /// Without a FallbackValue, an unresolved path leaves the target property at its default.
    /// </summary>
    internal static BindingBase PhasePositionKeyBinding() => new Binding("PositionKey");

    internal static BindingBase PhasePositionLabelBinding() => new Binding("Position.Label");

    internal static BindingBase PhaseRoleValueBinding() => new Binding("Role.Value") { FallbackValue = 0d };

    /// <summary>
    /// Mirrors the Position bindings: a zero fallback here, and a double zero fallback on
    /// Role.Value.
    /// </summary>
    internal static BindingBase PhaseRoleMaxBinding() => new Binding("Role.Max") { FallbackValue = 0 };

    internal static BindingBase PhaseRoleLabelBinding() => new Binding("Role.Label");

    internal static BindingBase PhaseRoleNameBinding() => new Binding("RoleName");

    // Attribute panel (source: PlayerInformationViewModel)

    internal static BindingBase AttributesBinding() => new Binding("Attributes");

    internal static BindingBase PhysicalExtrasBinding() => new Binding("PhysicalExtras");

    internal static BindingBase TodayAttributesBinding() => new Binding("TodayAttributes");

    internal static BindingBase AttributeTierByKeyBinding() => new Binding("AttributeTierByKey");

    internal static BindingBase IsProjectedBinding() => new Binding("IsProjected");

    internal static BindingBase CanProjectBinding() => new Binding("CanProject");

    internal static BindingBase IsGoalkeeperBinding() => new Binding("IsGoalkeeper");

    // History and snapshot controls (source: PlayerInformationViewModel)

    internal static BindingBase ShowHistoryButtonBinding() => new Binding("ShowHistoryButton");

    internal static BindingBase HistoryButtonTooltipBinding() => new Binding("HistoryButtonTooltip");

    internal static BindingBase HistoryButtonTextBinding() => new Binding("HistoryButtonText");

    /// <summary>
    /// The target's command property receives whatever object this path yields, so no command runs
    /// if the path is unresolved.
    /// </summary>
    internal static BindingBase OpenHistoryCommandBinding() => new Binding("OpenHistoryCommand");

    internal static BindingBase IsHistoryOpenBinding() => new Binding("IsHistoryOpen");

    internal static BindingBase SnapshotTooltipBinding() => new Binding("SnapshotTooltip");

    internal static BindingBase IsCurrentSnapshotBinding() => new Binding("IsCurrentSnapshot");
}
#nullable restore
