/*
 * Builds one index card as a fresh view tree: a rounded, borderless Border holding a vertical
 * stack with a title, a large value beside a coloured change label, a sparkline, and a row of
 * three season labels. Every binding uses a bare path and no source, so each card shows whatever
 * object becomes its inherited BindingContext. Colours, styles and the converter come from
 * FindStaticResource, which looks in a fixed list of enclosing elements and then in application
 * resources. Resources are resolved while the card is built, so a missing key throws before the
 * card exists.
 */
#pragma warning disable

using FMDbApp.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Views {
    public partial class SeasonReviewPage : ContentPage {
        private sealed partial class RowScope {
            /// <summary>
            /// Each call returns a new, unshared instance, so one card can be made per item without
            /// views being reused across items.
            /// </summary>
            internal object CreateIndexCard() {
                var card = new Border();
                // Gives the card its own name scope, separate from the page's.
                NameScope.SetNameScope(card, new NameScope());
                // A relative FlexBasis of 0.5 asks the parent FlexLayout for half of its main-axis
                // size; it has no effect under any other layout.
                card.SetValue(FlexLayout.BasisProperty, new FlexBasis(0.5f, true));
                card.Margin = new Thickness(4);
                card.Padding = new Thickness(12, 10, 12, 8);
                card.StrokeThickness = 0;
                card.StrokeShape = new RoundRectangle { CornerRadius = 10 };
                card.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Surface2"));

                var body = new VerticalStackLayout { Spacing = 2 };

                var title = new Label();
                title.SetBinding(Label.TextProperty, "Title");
                title.SetValue(VisualElement.StyleProperty, FindStaticResource("Micro"));
                body.Children.Add(title);

                var valueRow = new HorizontalStackLayout { Spacing = 6 };

                var value = new Label();
                value.SetBinding(Label.TextProperty, "Value");
                value.FontFamily = "InterSemiBold";
                value.FontSize = 24;
                value.SetValue(Label.TextColorProperty, FindStaticResource("TextHeading"));
                valueRow.Children.Add(value);

                var change = new Label();
                change.SetBinding(Label.TextProperty, "Change");
                change.FontFamily = "Mono";
                change.FontSize = 11;
                change.VerticalOptions = LayoutOptions.Center;
                // The Tone resource must be an IValueConverter, or this cast throws; it turns the
                // ChangeTone value into the label's text colour.
                change.SetBinding(Label.TextColorProperty, new Binding("ChangeTone", converter: (IValueConverter)FindStaticResource("Tone")));
                valueRow.Children.Add(change);

                body.Children.Add(valueRow);

                var sparkline = new SparklineView();
                sparkline.SetBinding(SparklineView.PointsProperty, "Points");
                sparkline.SetBinding(SparklineView.SelectedProperty, "Selected");
                body.Children.Add(sparkline);

                // Three equal star columns split the width into thirds; the labels below align
                // start, center and end within them.
                var seasons = new Grid();
                seasons.ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star));

                // Left in column 0 by default, so it needs no Grid.SetColumn call.
                var firstSeason = new Label();
                // Indexer paths read positions 0, 1 and 2 of Seasons, so only its first three
                // entries are shown.
                firstSeason.SetBinding(Label.TextProperty, "Seasons[0]");
                firstSeason.SetValue(VisualElement.StyleProperty, FindStaticResource("Head"));
                firstSeason.FontSize = 8.5;
                seasons.Children.Add(firstSeason);

                var middleSeason = new Label();
                Grid.SetColumn(middleSeason, 1);
                middleSeason.SetBinding(Label.TextProperty, "Seasons[1]");
                middleSeason.SetValue(VisualElement.StyleProperty, FindStaticResource("Head"));
                middleSeason.FontSize = 8.5;
                middleSeason.HorizontalTextAlignment = TextAlignment.Center;
                seasons.Children.Add(middleSeason);

                var lastSeason = new Label();
                Grid.SetColumn(lastSeason, 2);
                lastSeason.SetBinding(Label.TextProperty, "Seasons[2]");
                lastSeason.SetValue(VisualElement.StyleProperty, FindStaticResource("Head"));
                lastSeason.FontSize = 8.5;
                lastSeason.HorizontalTextAlignment = TextAlignment.End;
                seasons.Children.Add(lastSeason);

                body.Children.Add(seasons);

                card.Content = body;
                return card;
            }

            /// <summary>
            /// Checks the listed elements in order and returns the first match, skipping null ones;
            /// for example, a key defined on both grid1 and the application yields grid1's value.
            /// If nothing matches, it tries application resources, then throws a XamlParseException
            /// naming the key.
            /// </summary>
            private object FindStaticResource(string key) {
                foreach (var element in new VisualElement[] { flexLayout1, panelView2, grid1, verticalStackLayout8, verticalStackLayout9, scrollView, grid12, __root }) {
                    if (element != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;
                throw new Microsoft.Maui.Controls.Xaml.XamlParseException($"StaticResource not found for key {key}");
            }
        }
    }
}
