/*
 * Builds a leader card in code: a rounded border holding a bound title above a bound list of
 * ranked rows. CreateLeaderCard uses CreateLeaderRow as the template for each entry in Leaders.
 * Both methods fetch colours and styles by key through LookupResource.
 */
#pragma warning disable

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Views
{
    public partial class HomePage : ContentPage
    {
        private View CreateLeaderCard()
        {
            var card = new Border
            {
                StrokeThickness = 0d,
                StrokeShape = new RoundRectangle { CornerRadius = 9 },
                Padding = new Thickness(11d, 9d),
            };
            // The card's grid column comes from the bound item, so that item must also supply the
            // Title and Leaders that the children bind to.
            card.SetBinding(Grid.ColumnProperty, "Column");
            card.SetValue(VisualElement.BackgroundColorProperty, LookupResource("Surface2"));

            var content = new VerticalStackLayout { Spacing = 3d };

            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleLabel.SetValue(VisualElement.StyleProperty, LookupResource("EyebrowLabelStyle"));
            content.Children.Add(titleLabel);

            var leaders = new VerticalStackLayout { Spacing = 2d };
            leaders.SetBinding(BindableLayout.ItemsSourceProperty, "Leaders");
            // This DataTemplate overload calls CreateLeaderRow for each entry in Leaders, so every
            // row gets its own Grid and labels bound to that entry.
            BindableLayout.SetItemTemplate(leaders, new DataTemplate(CreateLeaderRow));
            content.Children.Add(leaders);

            card.Content = content;
            return card;
        }

        private object CreateLeaderRow()
        {
            // The rank gets a fixed 12 units, the name fills the rest, and the figure sizes to its
            // text, so a long name is cut at its tail rather than pushing the figure out.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(12d, GridUnitType.Absolute)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 6d,
            };

            var rankLabel = new Label { FontSize = 11d };
            rankLabel.SetBinding(Label.TextProperty, "Rank");
            rankLabel.SetValue(Label.TextColorProperty, LookupResource("TextMoreMuted"));
            // With no column set, the rank stays in column 0.
            row.Children.Add(rankLabel);

            var nameLabel = new Label { FontSize = 12d, LineBreakMode = LineBreakMode.TailTruncation };
            Grid.SetColumn(nameLabel, 1);
            nameLabel.SetBinding(Label.TextProperty, "Name");
            nameLabel.SetValue(Label.TextColorProperty, LookupResource("TextPrimary"));
            row.Children.Add(nameLabel);

            var figureLabel = new Label { FontFamily = "InterSemiBold", FontSize = 12d };
            Grid.SetColumn(figureLabel, 2);
            figureLabel.SetBinding(Label.TextProperty, "Figure");
            // Unlike the fixed resource colours, the figure colour is bound per entry, so each row
            // can colour its figure differently.
            figureLabel.SetBinding(Label.TextColorProperty, "FigureColor");
            row.Children.Add(figureLabel);

            return row;
        }

        private object LookupResource(string key)
        {
            // Page resources win over application resources with the same key, and a key found in
            // neither yields null.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
