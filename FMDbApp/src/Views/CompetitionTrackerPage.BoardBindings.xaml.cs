/*
 * Builds the Binding objects used by the page's templates for competition cards, the
 * add-competition tile and competition legs. Each call returns a new Binding, so no instance is
 * shared between views.
 */
using IxreVia.ViewModels.Competitions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace FMDbApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CompetitionTrackerPage : ContentPage
{
    // Competition card template

    internal static BindingBase CardIsWonBinding(IValueConverter? converter = null) =>
        new Binding(nameof(CompetitionCard.IsWon), converter: converter);

    /// <summary>
    /// Paths come from nameof, so renaming a card property breaks compilation here instead of
    /// silently breaking the binding.
    /// </summary>
    internal static BindingBase CardTooltipBinding() =>
        new Binding(nameof(CompetitionCard.Tooltip));

    internal static BindingBase CardArtBinding(IValueConverter? converter = null) =>
        new Binding(nameof(CompetitionCard.Art), converter: converter);

    internal static BindingBase CardWinsBinding() =>
        new Binding(nameof(CompetitionCard.Wins));

    internal static BindingBase CardNameBinding() =>
        new Binding(nameof(CompetitionCard.Name));

    internal static BindingBase CardSubtitleBinding() =>
        new Binding(nameof(CompetitionCard.Subtitle));

    internal static BindingBase CardCanDropBinding() =>
        new Binding(nameof(CompetitionCard.CanDrop));

    internal static BindingBase CardDropCommandBinding() =>
        new Binding(nameof(CompetitionCard.DropCommand));

    /// <summary>
    /// Binding.SelfPath binds to the binding context itself, so the converter receives the whole
    /// card object rather than one property.
    /// </summary>
    internal static BindingBase CardSelfBinding(IValueConverter? converter = null) =>
        new Binding(Binding.SelfPath, converter: converter);

    // Add competition tile

    internal static BindingBase AddTileIsBusyBinding(IValueConverter? converter = null) =>
        new Binding("Board.IsBusy", converter: converter);

    /// <summary>
    /// This path is a string literal resolved against a context exposing Board, so unlike the
    /// nameof paths a rename is not caught at compile time.
    /// </summary>
    internal static BindingBase AddTileOpenAddCommandBinding() =>
        new Binding("Board.OpenAddCommand");

    // Competition leg template

    internal static BindingBase LegIsBoxedBinding(IValueConverter? converter = null) =>
        new Binding(nameof(CompetitionLeg.IsBoxed), converter: converter);

    /// <summary>
    /// Omitting the converter leaves the Binding's converter null.
    /// </summary>
    internal static BindingBase LegIsCompleteBinding(IValueConverter? converter = null) =>
        new Binding(nameof(CompetitionLeg.IsComplete), converter: converter);
}
