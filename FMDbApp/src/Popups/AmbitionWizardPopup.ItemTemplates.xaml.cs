/*
 * Builds, in code, the data templates the ambition wizard popup uses to render its step indicator,
 * choice groups and choice cards, plus the handler that runs when the popup closes. Each template
 * binds to properties of the item it is given, so the step, group and choice view-model objects
 * supply every value and command. The group template embeds the choice template, so a choice
 * template must exist before a group template can be built.
 */
using System;
using CommunityToolkit.Maui.Core;
using IxreVia.ViewModels.Ambitions;
using Microsoft.Maui.Controls;

namespace FMDbApp.Popups;

public partial class AmbitionWizardPopup
{
    /// <summary>
    /// Marks the popup as closing, detaches from the view model and clears its adding flag.
    /// </summary>
    void OnClosed(object? sender, EventArgs e)
    {
        _closing = true;
        // Unsubscribing before the reset below means any change notification from it no longer
        // reaches OnViewModelChanged.
        _viewModel.PropertyChanged -= OnViewModelChanged;
        _viewModel.IsAdding = false;
    }

    /// <summary>
    /// Creates a fresh grid for every step item; tapping anywhere on it runs that step's GoCommand.
    /// </summary>
    internal static DataTemplate CreateStepTemplate(IValueConverter? stepStateConverter) => new(() =>
    {
        var root = new Grid();
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(AmbitionWizardStep.GoCommand));
        root.GestureRecognizers.Add(tap);

        var number = new Label();
        number.SetBinding(Label.TextProperty, nameof(AmbitionWizardStep.Number));
        // One converter turns IsDoneOrCurrent into both text and background colours here, so it
        // must return a value fit for either Color target; with a null converter the raw bool is
        // bound.
        number.SetBinding(Label.TextColorProperty, new Binding(nameof(AmbitionWizardStep.IsDoneOrCurrent), converter: stepStateConverter));
        var badge = new Border { Content = number };
        badge.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(AmbitionWizardStep.IsDoneOrCurrent), converter: stepStateConverter));

        var mark = new Label();
        mark.SetBinding(Label.TextProperty, nameof(AmbitionWizardStep.Mark));

        var caption = new Label();
        caption.SetBinding(Label.TextProperty, nameof(AmbitionWizardStep.Label));
        caption.SetBinding(Label.TextColorProperty, new Binding(nameof(AmbitionWizardStep.IsDoneOrCurrent), converter: stepStateConverter));

        root.Add(new HorizontalStackLayout { badge, mark, caption });
        return root;
    });

    /// <summary>
    /// Renders a group's name above its choices, each choice laid out through the supplied choice
    /// template.
    /// </summary>
    internal static DataTemplate CreateChoiceGroupTemplate(DataTemplate choiceTemplate) => new(() =>
    {
        var name = new Label();
        name.SetBinding(Label.TextProperty, nameof(AmbitionChoiceGroup.Name));

        var choices = new VerticalStackLayout();
        BindableLayout.SetItemTemplate(choices, choiceTemplate);
        choices.SetBinding(BindableLayout.ItemsSourceProperty, nameof(AmbitionChoiceGroup.Choices));

        return new VerticalStackLayout { name, choices };
    });

    /// <summary>
    /// The selection converter is bound to stroke, background, text colour and checkmark
    /// visibility, so it must produce values for each of those target types.
    /// </summary>
    internal static DataTemplate CreateChoiceTemplate(IValueConverter? selectionConverter, IValueConverter? iconConverter) => new(() =>
    {
        var card = new Border();
        card.SetBinding(Border.StrokeProperty, new Binding(nameof(AmbitionChoice.IsSelected), converter: selectionConverter));
        card.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(AmbitionChoice.IsSelected), converter: selectionConverter));

        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(AmbitionChoice.SelectCommand));
        // The tap passes the choice's Key to SelectCommand.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, nameof(AmbitionChoice.Key));
        card.GestureRecognizers.Add(tap);

        var glyph = new Label();
        glyph.SetBinding(VisualElement.IsVisibleProperty, nameof(AmbitionChoice.HasGlyph));
        glyph.SetBinding(Label.TextProperty, new Binding(nameof(AmbitionChoice.Icon), converter: iconConverter));

        var money = new Label { Text = "¤" };
        money.SetBinding(VisualElement.IsVisibleProperty, nameof(AmbitionChoice.IsMoney));

        var caption = new Label();
        caption.SetBinding(Label.TextProperty, nameof(AmbitionChoice.Label));
        caption.SetBinding(Label.TextColorProperty, new Binding(nameof(AmbitionChoice.IsSelected), converter: selectionConverter));

        var blurb = new Label();
        blurb.SetBinding(Label.TextProperty, nameof(AmbitionChoice.Blurb));

        var check = new Label { Text = "✓" };
        check.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(AmbitionChoice.IsSelected), converter: selectionConverter));

        card.Content = new VerticalStackLayout
        {
            new HorizontalStackLayout { glyph, money, caption, check },
            blurb
        };
        return card;
    });
}
