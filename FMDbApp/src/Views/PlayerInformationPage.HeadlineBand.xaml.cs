/*
 * Builds the player information page's headline band in code as one horizontal row of labels, a
 * button and two stack layouts. No value is set directly: each control takes its text, tooltip,
 * visibility and, for one label, enablement from compiled lambda bindings to
 * PlayerInformationViewModel. The match engine scores are a bindable layout that repeats a
 * template per item, and inside it bindings resolve against each MatchEngineScore rather than the
 * view model.
 */
using FMDbApp.Models;
using FMDbApp.ViewModels;
using System.Windows.Input;

// The [RelayCommand] properties are bound typed as ICommand: the binding generator reads a command
// it cannot see (another generator makes it) as ICommand, and its interceptor only applies when the
// lambda returns that type.
namespace FMDbApp.Views;

/// <summary>The Player Information full page: a header band, three tabs, and a tab body that is strictly scoped to the selected tab.</summary>
public partial class PlayerInformationPage : ContentPage, IKeyboardRelayPage
{
    /// <summary>
    /// Each call creates a new set of controls. The bindings only resolve once the inherited
    /// binding context is a PlayerInformationViewModel.
    /// </summary>
    private View CreateHeadlineBand()
    {
        var workPermit = new Label();
        workPermit.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.HasWorkPermit);
        workPermit.SetBinding(ToolTipProperties.TextProperty, static (PlayerInformationViewModel vm) => vm.WorkPermitTooltip);
        workPermit.SetBinding(Label.TextProperty, static (PlayerInformationViewModel vm) => vm.WorkPermitText);

        var squadFit = new Button();
        squadFit.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.HasSquadFit);
        squadFit.SetBinding(Button.CommandProperty, static (PlayerInformationViewModel vm) => (ICommand)vm.ShowSquadFitBreakdownCommand);
        squadFit.SetBinding(Button.TextProperty, static (PlayerInformationViewModel vm) => vm.SquadFitText);

        var effectiveCaEyebrow = new Label();
        effectiveCaEyebrow.SetBinding(Label.TextProperty, static (PlayerInformationViewModel vm) => vm.EffectiveCaEyebrow);
        effectiveCaEyebrow.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.HasSelectedRoleScore);

        var developmentBand = new Label();
        // Enablement and visibility are bound to different properties, so the label can be shown
        // yet disabled when HasDevelopmentScore is false while ShowsDevelopmentBand is true.
        developmentBand.SetBinding(IsEnabledProperty, static (PlayerInformationViewModel vm) => vm.HasDevelopmentScore);
        developmentBand.SetBinding(Label.TextProperty, static (PlayerInformationViewModel vm) => vm.DevelopmentBandText);
        developmentBand.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.ShowsDevelopmentBand);
        developmentBand.SetBinding(ToolTipProperties.TextProperty, static (PlayerInformationViewModel vm) => vm.DevelopmentBandTooltip);

        var headlineStars = new VerticalStackLayout();
        // Visibility is bound on the stack, so IsNonCheat hides the star text and caption
        // together. The caption is also reused as the stack's tooltip.
        headlineStars.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.IsNonCheat);
        headlineStars.SetBinding(ToolTipProperties.TextProperty, static (PlayerInformationViewModel vm) => vm.HeadlineStarsCaption);

        var starsText = new Label();
        starsText.SetBinding(Label.TextProperty, static (PlayerInformationViewModel vm) => vm.HeadlineStarsText);
        var starsCaption = new Label();
        starsCaption.SetBinding(Label.TextProperty, static (PlayerInformationViewModel vm) => vm.HeadlineStarsCaption);
        headlineStars.Children.Add(starsText);
        headlineStars.Children.Add(starsCaption);

        var matchEngineScores = new HorizontalStackLayout();
        matchEngineScores.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.ShowsAbilityFigures);
        // The items source is the view model's HeadlineMatchEngineScore collection; the template
        // below is applied once to each of its items.
        matchEngineScores.SetBinding(BindableLayout.ItemsSourceProperty, static (PlayerInformationViewModel vm) => vm.HeadlineMatchEngineScore);
        BindableLayout.SetItemTemplate(matchEngineScores, new DataTemplate(() =>
        {
            var value = new Label();
            // This binding and the next use the MatchEngineScore item as their source, since each
            // generated cell's binding context is its item.
            value.SetBinding(Label.TextProperty, static (MatchEngineScore score) => score.ShownEffectiveCa);

            var caption = new Label();
            caption.SetBinding(Label.TextProperty, static (MatchEngineScore score) => score.Label);

            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, static (MatchEngineScore score) => score.BreakdownCommand);
            // The tap runs the item's own BreakdownCommand with that item's PositionKey as
            // parameter. If several items share one command, the key is the only thing telling the
            // calls apart.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (MatchEngineScore score) => score.PositionKey);

            var cell = new VerticalStackLayout { Children = { value, caption } };
            // The gesture is attached to the whole cell, so a tap on either the value or the
            // caption triggers the command.
            cell.GestureRecognizers.Add(tap);
            return cell;
        }));

        var peakEffectiveCa = new Label();
        peakEffectiveCa.SetBinding(IsVisibleProperty, static (PlayerInformationViewModel vm) => vm.ShowsPeakEffectiveCa);
        peakEffectiveCa.SetBinding(ToolTipProperties.TextProperty, static (PlayerInformationViewModel vm) => vm.PeakEffectiveCaTooltip);
        peakEffectiveCa.SetBinding(Label.TextProperty, static (PlayerInformationViewModel vm) => vm.PeakEffectiveCaText);

        // The order of Children sets the left-to-right order of the band, and a child whose
        // visibility binding is false takes no space in the row.
        return new HorizontalStackLayout
        {
            Children =
            {
                workPermit,
                squadFit,
                effectiveCaEyebrow,
                developmentBand,
                headlineStars,
                matchEngineScores,
                peakEffectiveCa,
            },
        };
    }
}
