/*
 * Builds in code one ten-column league table row for SeasonReviewPage. The columns are a narrow
 * position column, a star-sized team column that takes the leftover width, and eight fixed-width
 * numeric columns, each holding a label bound to a property of the row's data item. Styles,
 * colours and the background converter come through LookupRowResource, which checks the page's
 * resources before the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FMDbApp.Views;

public partial class SeasonReviewPage
{
    // Builds one row of the league table template.
    private object CreateStandingRow()
    {
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(32, GridUnitType.Absolute)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(40, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(40, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(40, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(40, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(44, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(44, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(48, GridUnitType.Absolute)),
                new ColumnDefinition(new GridLength(48, GridUnitType.Absolute))
            },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 0),
            HeightRequest = 30
        };
        // The row background follows IsMine through the "SeasonFill" resource; if that key is
        // missing or is not an IValueConverter, the binding gets no converter.
        row.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("IsMine", converter: LookupRowResource("SeasonFill") as IValueConverter));

        Label AddNumber(string path, int column)
        {
            var label = new Label();
            // Column 0 is already the Grid default, so the position label leaves it unset.
            if (column > 0)
            {
                label.SetValue(Grid.ColumnProperty, column);
            }
            label.SetBinding(Label.TextProperty, new Binding(path));
            // If neither dictionary has "Num", this sets the style to null.
            label.SetValue(VisualElement.StyleProperty, LookupRowResource("Num"));
            row.Children.Add(label);
            return label;
        }

        AddNumber("Position", 0);

        var team = new Label
        {
            FontSize = 12.5,
            VerticalOptions = LayoutOptions.Center
        };
        team.SetValue(Grid.ColumnProperty, 1);
        team.SetBinding(Label.TextProperty, new Binding("Team"));
        team.SetValue(Label.TextColorProperty, LookupRowResource("TextPrimary"));
        row.Children.Add(team);

        AddNumber("Played", 2);
        AddNumber("Won", 3);
        AddNumber("Drawn", 4);
        AddNumber("Lost", 5);
        AddNumber("GoalsFor", 6);
        AddNumber("GoalsAgainst", 7);
        AddNumber("GoalDifference", 8);

        // Points keeps the numeric style but then takes the TextPrimary colour, the same colour as
        // the team name.
        var points = AddNumber("Points", 9);
        points.SetValue(Label.TextColorProperty, LookupRowResource("TextPrimary"));

        return row;
    }

    private object LookupRowResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var local))
        {
            return local;
        }
        // Falls back to application resources only when the page has no such key; yields null when
        // neither has it.
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var shared))
        {
            return shared;
        }
        return null;
    }
}
