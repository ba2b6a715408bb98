/*
 * Static factory methods each build a typed MAUI binding from a lambda over a position marker, a
 * role line or the season review view model, taking the XAML BindingExtension as input. Only the
 * role-line tone binding passes on the extension's converter and parameter; the others ignore the
 * extension.
 */
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace FMDbApp.Views;

public partial class SeasonReviewPage
{
    // Bindings for the position markers (the tone binding stands in
    // SeasonReviewPage.PositionPitchBindings).

    internal static BindingBase MarkerAppearancesBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionMarker marker) => marker.Appearances);

    internal static BindingBase MarkerHasRolesBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionMarker marker) => marker.HasRoles);

    /// <summary>
    /// Reads the same HasRoles property as the method above, returning a separate binding object on
    /// each call.
    /// </summary>
    internal static BindingBase MarkerHasRolesSecondBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionMarker marker) => marker.HasRoles);

    internal static BindingBase MarkerRolesBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionMarker marker) => marker.Roles);

    // Bindings for the role lines inside a marker.
    internal static BindingBase RoleLineRoleBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionRoleLine line) => line.Role);

    internal static BindingBase RoleLineRatingBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionRoleLine line) => line.Rating);

    /// <summary>
    /// Forwarding the extension's converter lets XAML turn Tone into a display value; without it
    /// the raw Tone would be bound.
    /// </summary>
    internal static BindingBase RoleLineToneBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionRoleLine line) => line.Tone,
            converter: extension.Converter,
            converterParameter: extension.ConverterParameter);

    /// <summary>
    /// Any converter set in XAML on this binding is dropped here.
    /// </summary>
    internal static BindingBase RoleLineAppearancesBinding(BindingExtension extension) =>
        BindingBase.Create(static (PositionRoleLine line) => line.Appearances);

    // Bindings for the popup (the popup kind's binding stands in
    // SeasonReviewPage.PositionPitchBindings).

    internal static BindingBase PopupPlayersBinding(BindingExtension extension) =>
        BindingBase.Create(static (SeasonReviewViewModel vm) => vm.PopupPlayers);
}
