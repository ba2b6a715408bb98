/*
 * Builds the data template that renders one tappable card for each AmbitionChoice in the wizard.
 * The typed lambda bindings assume each card's binding context is an AmbitionChoice. The card's
 * border colour and title opacity follow IsSelected, and a tap forwards the choice's Key to its
 * SelectCommand.
 */
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Ambitions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

public partial class AmbitionWizardPopup : Popup
{
    private static DataTemplate CreateChoiceTemplate() => new(() =>
    {
        // The converters are created inside the factory, so each rendered card gets its own
        // instances. Because StrokeThickness stays at 2, selection only swaps the border colour
        // and does not change the layout.
        var selectedStroke = new BoolToObjectConverter { TrueObject = Brush.Gold, FalseObject = Brush.Transparent };
        // Unselected titles dim to 0.6 opacity, while the blurb keeps full opacity.
        var selectedOpacity = new BoolToObjectConverter { TrueObject = 1.0, FalseObject = 0.6 };

        var card = new Border
        {
            StrokeThickness = 2,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = 12
        };
        card.SetBinding(Border.StrokeProperty, static (AmbitionChoice choice) => choice.IsSelected, converter: selectedStroke);

        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, static (AmbitionChoice choice) => choice.SelectCommand);
        // Passing Key as the parameter tells SelectCommand which choice was tapped.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (AmbitionChoice choice) => choice.Key);
        card.GestureRecognizers.Add(tap);

        var title = new Label { FontAttributes = FontAttributes.Bold };
        title.SetBinding(Label.TextProperty, static (AmbitionChoice choice) => choice.Label);
        title.SetBinding(VisualElement.OpacityProperty, static (AmbitionChoice choice) => choice.IsSelected, converter: selectedOpacity);

        var blurb = new Label { FontSize = 12 };
        blurb.SetBinding(Label.TextProperty, static (AmbitionChoice choice) => choice.Blurb);

        card.Content = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { title, blurb }
        };

        return card;
    });
}
