/*
 * Builds one tie row in code as a four-column grid whose labels show round, opponent, score and
 * result, bound by path to whatever BindingContext the row receives.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Views;

public partial class SeasonReviewPage : ContentPage
{
    Grid BuildTieRow()
    {
        // The star column takes what the fixed columns leave: a 600-wide row minus 28 padding, 30
        // spacing and 400 fixed width gives the opponent 142.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(160)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(new GridLength(40)),
            },
            ColumnSpacing = 10,
            Padding = new Thickness(14, 0),
            HeightRequest = 34,
        };

        var roundLabel = new Label
        {
            FontSize = 12.5,
            TextColor = (Color)Application.Current!.Resources["TextPrimary"],
            VerticalOptions = LayoutOptions.Center,
        };
        // With no explicit source, the binding resolves against the inherited BindingContext; this
        // label stays in the default column 0.
        roundLabel.SetBinding(Label.TextProperty, new Binding("Round"));
        row.Children.Add(roundLabel);

        var oppLabel = new Label
        {
            FontSize = 12.5,
            TextColor = (Color)Application.Current!.Resources["TextMuted"],
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(oppLabel, 1);
        oppLabel.SetBinding(Label.TextProperty, new Binding("Opponent"));
        row.Children.Add(oppLabel);

        var scoreLabel = new Label
        {
            Style = (Style)Application.Current!.Resources["Num"],
        };
        Grid.SetColumn(scoreLabel, 2);
        scoreLabel.SetBinding(Label.TextProperty, new Binding("Score"));
        row.Children.Add(scoreLabel);

        var resultLabel = new Label
        {
            Style = (Style)Application.Current!.Resources["Num"],
        };
        Grid.SetColumn(resultLabel, 3);
        // Both bindings on this label share one converter, and only the "tone" parameter tells the
        // converter which of the two properties it is feeding.
        var tieResult = (IValueConverter)Application.Current!.Resources["TieResult"];
        resultLabel.SetBinding(Label.TextProperty, new Binding("Result", converter: tieResult));
        resultLabel.SetBinding(Label.TextColorProperty,
            new Binding("Result", converter: tieResult, converterParameter: "tone"));
        row.Children.Add(resultLabel);

        return row;
    }
}
