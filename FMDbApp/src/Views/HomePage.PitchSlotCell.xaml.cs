/*
 * Builds one pitch-slot cell entirely in code, with every displayed value bound to the cell's
 * binding context, so the same builder yields a cell for whichever slot object it is given. The
 * card's outline and background, the header of key, dots and arrow, and the ability bar all draw
 * from that context. Colours that are not bound are resolved once through LookupStaticResource.
 * Pointer enter and exit on the card go to the page's pitch-slot handlers.
 */
using FMDbApp.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Views;
public partial class HomePage : ContentPage
{
    /// <summary>
    /// Cell for one pitch slot on the home page's tactical widget: the role key,
    /// rating dots and trend arrow sit above a current-ability bar. Hovering the
    /// card reports the slot through the pitch-slot pointer handlers.
    /// </summary>
    Grid CreatePitchSlotCell()
    {
        var cell = new Grid();
        cell.SetBinding(AbsoluteLayout.LayoutBoundsProperty, new Binding("Bounds"));
        // With PositionProportional, the bound X and Y are fractions of the parent AbsoluteLayout
        // while width and height stay in device units; Bounds (0.5, 0.2, 80, 50) centres an
        // 80-wide cell horizontally, a fifth of the way down.
        AbsoluteLayout.SetLayoutFlags(cell, AbsoluteLayoutFlags.PositionProportional);

        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 7 },
            StrokeThickness = 2,
            Padding = new Thickness(6, 5),
        };
        // The same Border value also colours the dots label, so the rating dots always match the
        // outline.
        card.SetBinding(Border.StrokeProperty, new Binding("Border"));
        // The colour is looked up once at build time, not as a dynamic resource, so a later change
        // to the Surface resource does not reach existing cells.
        card.SetValue(VisualElement.BackgroundColorProperty, LookupStaticResource("Surface"));

        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += OnPitchSlotEntered;
        pointer.PointerExited += OnPitchSlotExited;
        // The recognizer sits on the card rather than the positioned grid, so hovering is reported
        // over the card's area only.
        card.GestureRecognizers.Add(pointer);

        var stack = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center,
        };

        var header = new HorizontalStackLayout
        {
            Spacing = 5,
            HorizontalOptions = LayoutOptions.Center,
        };

        var keyLabel = new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 11,
        };
        keyLabel.SetBinding(Label.TextProperty, new Binding("Key"));
        keyLabel.SetValue(Label.TextColorProperty, LookupStaticResource("TextHeading"));
        header.Children.Add(keyLabel);

        var dotsLabel = new Label
        {
            FontSize = 8,
            VerticalOptions = LayoutOptions.Center,
        };
        dotsLabel.SetBinding(Label.TextProperty, new Binding("Dots"));
        dotsLabel.SetBinding(Label.TextColorProperty, new Binding("Border"));
        header.Children.Add(dotsLabel);

        var arrowLabel = new Label
        {
            FontSize = 9,
            VerticalOptions = LayoutOptions.Center,
        };
        arrowLabel.SetBinding(Label.TextProperty, new Binding("Arrow"));
        arrowLabel.SetBinding(Label.TextColorProperty, new Binding("OursColor"));
        header.Children.Add(arrowLabel);

        stack.Children.Add(header);

        var bar = new CaBarView
        {
            HeightRequest = 17,
            Margin = new Thickness(1, 0, 1, 0),
        };
        bar.SetBinding(CaBarView.CurrentProperty, new Binding("Ours"));
        bar.SetBinding(CaBarView.ProjectedProperty, new Binding("Projected"));
        bar.SetBinding(CaBarView.PlannedProperty, new Binding("Planned"));
        bar.SetBinding(CaBarView.MinProperty, new Binding("ScaleMin"));
        bar.SetBinding(CaBarView.MaxProperty, new Binding("ScaleMax"));
        bar.SetBinding(CaBarView.LeagueBestProperty, new Binding("LeagueBest"));
        // When ShowsBar is false the stack skips the hidden bar, and the card shrinks to the
        // header.
        bar.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowsBar"));
        bar.SetValue(CaBarView.ThicknessProperty, 10d);
        stack.Children.Add(bar);

        card.Content = stack;
        cell.Children.Add(card);
        return cell;
    }

    /// <summary>
    /// Resolves a resource key the way a static resource reference does: the
    /// page's own resources first, then the application's.
    /// </summary>
    object? LookupStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Returns null when Application.Current is null or neither dictionary holds the key.
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        return null;
    }
}
