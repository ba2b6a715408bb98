/*
 * Builds one row of the season player table as a twelve-column grid whose labels bind by property
 * name to whatever binding context the row receives. Cell styles, colours and the tone converter
 * come from LookupResource, which checks the page's resources first and then the application's.
 * Tone-based properties pass through the same converter so colours follow the bound data, while
 * ability and peak get fixed colours. Tapping the name raises OnPlayerTapped.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;


namespace FMDbApp.Views;


public partial class SeasonReviewPage : ContentPage
{
    // ----------------------------------------------------------------------
    // Row of the player table: name (tappable), season numbers, rating badge
    // and ability with its change and peak.
    // ----------------------------------------------------------------------
    Grid CreatePlayerRow()
    {
        // The first column takes the remaining width and the rest are fixed, so the column indexes
        // used below must match this order.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(48)),
                new ColumnDefinition(new GridLength(48)),
                new ColumnDefinition(new GridLength(64)),
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(64)),
                new ColumnDefinition(new GridLength(64)),
                new ColumnDefinition(new GridLength(56)),
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(48)),
            },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 0),
            HeightRequest = 34,
        };

        // Places the label in the given column and applies the "Num" style, but leaves adding it
        // to the row to the caller.
        Label AddNumber(int column, string path, string? format = null)
        {
            var label = new Label();
            Grid.SetColumn(label, column);
            // With "{0:N0}", a value of 12345 shows as "12,345" under a culture that groups digits
            // with commas.
            label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
            label.Style = (Style)LookupResource("Num");
            return label;
        }

        var name = new Label();
        name.SetBinding(Label.TextProperty, "Name");
        name.Style = (Style)LookupResource("Name");
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnPlayerTapped;
        name.GestureRecognizers.Add(tap);
        // No column is set, so the name lands in column 0, the star-width column.
        row.Add(name);

        row.Add(AddNumber(1, "Age"));

        var position = AddNumber(2, "Position");
        position.HorizontalTextAlignment = TextAlignment.Start;
        row.Add(position);

        row.Add(AddNumber(3, "Appearances"));
        row.Add(AddNumber(4, "Minutes", "{0:N0}"));
        row.Add(AddNumber(5, "Goals"));
        row.Add(AddNumber(6, "Assists"));

        var ratingBadge = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 5 },
            Padding = new Thickness(6, 2),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(ratingBadge, 7);
        // The badge background and the rating text both bind to RatingTone, so they change
        // together, and only the "tint" parameter tells the background apart from the text colour.
        ratingBadge.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("RatingTone", converter: (IValueConverter)LookupResource("Tone"), converterParameter: "tint"));
        var rating = new Label { FontFamily = "Mono", FontSize = 12 };
        rating.SetBinding(Label.TextProperty, "Rating");
        rating.SetBinding(Label.TextColorProperty,
            new Binding("RatingTone", converter: (IValueConverter)LookupResource("Tone")));
        ratingBadge.Content = rating;
        row.Add(ratingBadge);

        var vsLast = AddNumber(8, "VsLast");
        vsLast.SetBinding(Label.TextColorProperty,
            new Binding("VsLastTone", converter: (IValueConverter)LookupResource("Tone")));
        row.Add(vsLast);

        var ability = AddNumber(9, "EffectiveCa");
        // SetValue fixes the colour once, when the row is built, so later changes to that resource
        // do not reach existing rows.
        ability.SetValue(Label.TextColorProperty, LookupResource("TextPrimary"));
        row.Add(ability);

        var abilityChange = AddNumber(10, "EffectiveCaChange");
        abilityChange.SetBinding(Label.TextColorProperty,
            new Binding("EffectiveCaChangeTone", converter: (IValueConverter)LookupResource("Tone")));
        row.Add(abilityChange);

        var abilityPeak = AddNumber(11, "EffectiveCaPeak");
        abilityPeak.SetValue(Label.TextColorProperty, LookupResource("Gold"));
        row.Add(abilityPeak);

        return row;
    }

    /// <summary>
    /// If neither dictionary holds the key, the application indexer throws, and callers' casts
    /// throw if the value has the wrong type.
    /// </summary>
    object LookupResource(string key) =>
        Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];
}
