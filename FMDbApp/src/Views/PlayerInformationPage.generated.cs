/*
 * Builds in code the item views of the player information page: ability and score rings, text
 * pills and tactic-fit toggle buttons. Each factory call returns a new control whose bindings
 * resolve against whatever item becomes its binding context. The ring and pill factories are
 * static because they only set bindings and constants. The button factories are instance methods
 * because they read theme values through FindStaticResource, which looks in this page's resources
 * before the application's.
 */
using System.Collections.Generic;
using FMDbApp.Controls;
using FMDbApp.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Views;
public partial class PlayerInformationPage : ContentPage {
    /// <summary>
    /// The maximum is fixed at 200 rather than bound, so the ring's fill is ShownEffectiveCa out of
    /// 200. A tap runs the item's BreakdownCommand with the item's PositionKey.
    /// </summary>
    private static object CreateEffectiveAbilityRing() {
        var ring = new SelectableRingView();
        ring.SetValue(SelectableRingView.DiameterProperty, 74d);
        ring.SetBinding(SelectableRingView.ValueProperty, new Binding("ShownEffectiveCa"));
        ring.SetValue(SelectableRingView.MaximumProperty, 200d);
        ring.SetBinding(SelectableRingView.CaptionProperty, new Binding("Label"));
        ring.SetBinding(SelectableRingView.TapCommandProperty, new Binding("BreakdownCommand"));
        ring.SetBinding(SelectableRingView.TapCommandParameterProperty, new Binding("PositionKey"));
        return ring;
    }

    /// <summary>
    /// Unlike the effective ability ring, the value, maximum, caption and tap parameter all come
    /// from the item's nested Score object, so each score sets its own scale.
    /// </summary>
    private static object CreateScoreRing() {
        var ring = new SelectableRingView();
        ring.SetValue(SelectableRingView.DiameterProperty, 74d);
        ring.SetBinding(SelectableRingView.ValueProperty, new Binding("Score.Value"));
        ring.SetBinding(SelectableRingView.MaximumProperty, new Binding("Score.Max"));
        ring.SetBinding(SelectableRingView.CaptionProperty, new Binding("Score.Label"));
        ring.SetBinding(SelectableRingView.TapCommandProperty, new Binding("SelectCommand"));
        ring.SetBinding(SelectableRingView.TapCommandParameterProperty, new Binding("Score.Id"));
        return ring;
    }

    /// <summary>
    /// The "." path binds the text to the whole binding context rather than to a property of it.
    /// The right and bottom margins of 6 keep pills apart when they sit side by side or wrap.
    /// </summary>
    private static object CreateTextPill() {
        var pill = new PillView();
        pill.SetBinding(PillView.TextProperty, new Binding("."));
        pill.SetValue(View.MarginProperty, new Thickness(0d, 0d, 6d, 6d));
        return pill;
    }

    /// <summary>
    /// IsTop turns on bold text, and the item's Tooltip becomes the pill's tooltip text.
    /// </summary>
    private static object CreateTaggedPill() {
        var pill = new PillView();
        pill.SetBinding(PillView.TextProperty, new Binding("Text"));
        pill.SetBinding(PillView.ToneProperty, new Binding("Tone"));
        pill.SetBinding(PillView.IsBoldProperty, new Binding("IsTop"));
        pill.SetBinding(ToolTipProperties.TextProperty, new Binding("Tooltip"));
        pill.SetValue(View.MarginProperty, new Thickness(0d, 0d, 6d, 6d));
        return pill;
    }

    private object CreateTacticFitTacticButton() {
        var button = new Button();
        button.SetBinding(Button.TextProperty, new Binding("Label"));
        button.SetValue(Button.FontSizeProperty, 11d);
        button.SetValue(Button.PaddingProperty, new Thickness(10d, 4d));
        button.SetValue(Button.CornerRadiusProperty, 0);
        button.SetValue(Button.BorderWidthProperty, 0d);
        button.SetValue(VisualElement.BackgroundColorProperty, Colors.Transparent);
        button.SetValue(Button.TextColorProperty, FindStaticResource("TextMoreMuted"));
        // The command lives on the page's view model, not on the item. This source walks up the
        // visual tree to the first ancestor whose binding context is a PlayerInformationViewModel,
        // and level 1 selects the nearest one.
        var viewModelSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(PlayerInformationViewModel), 1);
        button.SetBinding(Button.CommandProperty, new Binding("SelectTacticFitTacticCommand", source: viewModelSource));
        // Passing the item itself lets the shared command tell which tactic was chosen.
        button.SetBinding(Button.CommandParameterProperty, new Binding("."));
        // While the item's IsSelected matches "True", the setters below apply the highlight. When
        // it stops matching, the transparent background and muted text set above come back.
        var selectedTrigger = new DataTrigger(typeof(Button)) {
            Binding = new Binding("IsSelected"),
            Value = "True"
        };
        selectedTrigger.Setters.Add(new Setter {
            Property = VisualElement.BackgroundColorProperty,
            Value = FindStaticResource("AccentTint")
        });
        selectedTrigger.Setters.Add(new Setter {
            Property = Button.TextColorProperty,
            Value = FindStaticResource("TextPrimary")
        });
        button.Triggers.Add(selectedTrigger);
        return button;
    }

    /// <summary>
    /// Same look and selection highlight as the tactic button, but it adds a tooltip and sends the
    /// item to the view model's slot command.
    /// </summary>
    private object CreateTacticFitSlotButton() {
        var button = new Button();
        button.SetBinding(Button.TextProperty, new Binding("Label"));
        button.SetValue(Button.FontSizeProperty, 11d);
        button.SetValue(Button.PaddingProperty, new Thickness(10d, 4d));
        button.SetValue(Button.CornerRadiusProperty, 0);
        button.SetValue(Button.BorderWidthProperty, 0d);
        button.SetValue(VisualElement.BackgroundColorProperty, Colors.Transparent);
        button.SetValue(Button.TextColorProperty, FindStaticResource("TextMoreMuted"));
        button.SetBinding(ToolTipProperties.TextProperty, new Binding("Tooltip"));
        var viewModelSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(PlayerInformationViewModel), 1);
        button.SetBinding(Button.CommandProperty, new Binding("SelectTacticFitSlotCommand", source: viewModelSource));
        button.SetBinding(Button.CommandParameterProperty, new Binding("."));
        var selectedTrigger = new DataTrigger(typeof(Button)) {
            Binding = new Binding("IsSelected"),
            Value = "True"
        };
        selectedTrigger.Setters.Add(new Setter {
            Property = VisualElement.BackgroundColorProperty,
            Value = FindStaticResource("AccentTint")
        });
        selectedTrigger.Setters.Add(new Setter {
            Property = Button.TextColorProperty,
            Value = FindStaticResource("TextPrimary")
        });
        button.Triggers.Add(selectedTrigger);
        return button;
    }

    /// <summary>
    /// The lookup runs only when a control is built, so a later change to a resource doesn't reach
    /// controls that already exist. A key missing from both dictionaries throws instead of
    /// returning null.
    /// </summary>
    private object FindStaticResource(string key) {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
