/*
 * Builds in code a rounded card with a tag chip, a one-line sentence, a large figure beside a
 * muted label, and a thin progress bar. Every text, the tooltip and the bar's fill are bound by
 * path to the inherited BindingContext. Colours and the fill converter are fetched by key through
 * StaticResource.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Views;

public partial class HomePage
{
    View BuildAmbitionCard()
    {
        var card = new Microsoft.Maui.Controls.Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Padding = new Thickness(13, 11, 13, 12),
        };
        // StaticResource returns object, so the resource values are applied with SetValue rather
        // than typed property setters.
        card.SetValue(Microsoft.Maui.Controls.Border.StrokeProperty, StaticResource("LineSoft"));
        card.SetValue(VisualElement.BackgroundColorProperty, StaticResource("Surface2"));
        // The card's tooltip shows the ProgressTip property of the same binding context.
        card.SetBinding(ToolTipProperties.TextProperty, new Binding("ProgressTip"));

        var stack = new VerticalStackLayout { Spacing = 6 };

        var tagChip = new Microsoft.Maui.Controls.Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
            Padding = new Thickness(7, 2),
            HorizontalOptions = LayoutOptions.Start,
        };
        tagChip.SetValue(VisualElement.BackgroundColorProperty, StaticResource("Surface3"));

        var tagLabel = new Label
        {
            FontFamily = "Mono",
            FontSize = 9.5,
            CharacterSpacing = 0.8,
        };
        tagLabel.SetBinding(Label.TextProperty, new Binding("Tag"));
        tagLabel.SetValue(Label.TextColorProperty, StaticResource("AccentChipText"));
        tagChip.Content = tagLabel;
        stack.Children.Add(tagChip);

        var sentenceLabel = new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        sentenceLabel.SetBinding(Label.TextProperty, new Binding("Sentence"));
        sentenceLabel.SetValue(Label.TextColorProperty, StaticResource("TextHeading"));
        stack.Children.Add(sentenceLabel);

        var figureRow = new HorizontalStackLayout { Spacing = 6 };

        var figureLabel = new Label
        {
            FontFamily = "InterSemiBold",
            FontSize = 19,
        };
        figureLabel.SetBinding(Label.TextProperty, new Binding("Figure"));
        figureLabel.SetValue(Label.TextColorProperty, StaticResource("TextHeading"));
        figureRow.Children.Add(figureLabel);

        var ofLabel = new Label
        {
            FontSize = 11.5,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaximumWidthRequest = 150,
        };
        ofLabel.SetBinding(Label.TextProperty, new Binding("Of"));
        ofLabel.SetValue(Label.TextColorProperty, StaticResource("TextMuted"));
        figureRow.Children.Add(ofLabel);

        stack.Children.Add(figureRow);

        var bar = new AbsoluteLayout { HeightRequest = 5 };

        var track = new BoxView
        {
            Color = Color.FromArgb("#26304A"),
            CornerRadius = new CornerRadius(3),
        };
        // With AbsoluteLayoutFlags.All the rectangle is proportional, so (0, 0, 1, 1) stretches
        // the track over the whole 5-high bar.
        AbsoluteLayout.SetLayoutBounds(track, new Rect(0, 0, 1, 1));
        AbsoluteLayout.SetLayoutFlags(track, AbsoluteLayoutFlags.All);
        bar.Children.Add(track);

        var fill = new BoxView { CornerRadius = new CornerRadius(3) };
        // The converter turns Fill into the fill's layout bounds, read proportionally because of
        // the All flags; a Rect of (0, 0, 0.4, 1) would cover 40% of the width.
        fill.SetBinding(AbsoluteLayout.LayoutBoundsProperty,
            new Binding("Fill", converter: (IValueConverter)StaticResource("AmbitionFill")));
        AbsoluteLayout.SetLayoutFlags(fill, AbsoluteLayoutFlags.All);
        fill.SetValue(BoxView.ColorProperty, StaticResource("AccentLight"));
        // Added after the track, so the fill draws on top of it.
        bar.Children.Add(fill);

        stack.Children.Add(bar);

        card.Content = stack;
        return card;
    }

    /// <summary>
    /// Looks in the page's own Resources first, then the application's. If Application.Current is
    /// null the comparison with true fails, so a missing key always ends in KeyNotFoundException
    /// while the card is built.
    /// </summary>
    object StaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
