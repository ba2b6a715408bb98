/*
 * Builds one tappable row of a competition list in code: a four-column grid holding artwork or a
 * trophy fallback, a name with a summary, a large result with its caption, and a chevron. Every
 * displayed value is bound to the row's binding context (Art, Wins, HasArt, Name, Summary, IsWon,
 * Result, ResultLabel), so the caller must give the returned row an item exposing those
 * properties. Converters, colours and a style are looked up by key through FindRowResource. Taps
 * anywhere on the row go to the page's OnCompetitionTapped handler.
 */
using FMDbApp.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FMDbApp.Views
{
    public partial class SeasonReviewPage : ContentPage
    {
        private sealed partial class RowScope
        {
            /// <summary>
            /// One competition-row for <see cref="SeasonReviewPage"/>.
            /// </summary>
            internal object CreateCompetitionRow()
            {
                var tapGesture = new TapGestureRecognizer();
                var artHolder = new Grid();
                var competitionArt = new CompetitionArtView();
                var trophyIcon = new TrophyIconView();
                var nameStack = new VerticalStackLayout();
                var nameLabel = new Label();
                var summaryLabel = new Label();
                var resultStack = new VerticalStackLayout();
                var resultLabel = new Label();
                var resultCaption = new Label();
                var chevron = new Label();
                var row = new Grid();

                // Art gets a fixed 56, the name stack takes whatever remains, the result column
                // sizes to its text, and the chevron gets a fixed 18; with 14 spacing the three
                // gaps cost 42 before the star column is measured.
                row.ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(new GridLength(56, GridUnitType.Absolute)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(18, GridUnitType.Absolute))
                };
                row.ColumnSpacing = 14d;
                row.Padding = new Thickness(14d, 8d);

                // Each row gets its own recognizer attached to the whole grid, so a tap on any
                // child (including the chevron) reaches the same page handler.
                tapGesture.Tapped += page.OnCompetitionTapped;
                row.GestureRecognizers.Add(tapGesture);

                artHolder.HeightRequest = 56d;
                competitionArt.SetBinding(CompetitionArtView.ArtKeyProperty, new Binding("Art"));
                competitionArt.SetBinding(CompetitionArtView.WinsProperty, new Binding("Wins"));
                competitionArt.SetValue(CompetitionArtView.ArtHeightProperty, 54d);
                // The art and the trophy share one cell of artHolder; the trophy's visibility
                // binds HasArt through InverseBooleanConverter, so HasArt true shows the art and
                // false shows the trophy.
                competitionArt.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasArt"));
                competitionArt.HorizontalOptions = LayoutOptions.Center;
                artHolder.Children.Add(competitionArt);

                trophyIcon.SetBinding(TrophyIconView.WinsProperty, new Binding("Wins"));
                trophyIcon.WidthRequest = 48d;
                trophyIcon.HeightRequest = 53d;
                trophyIcon.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("HasArt", converter: (IValueConverter)FindRowResource("InverseBooleanConverter")));
                trophyIcon.HorizontalOptions = LayoutOptions.Center;
                trophyIcon.VerticalOptions = LayoutOptions.Center;
                artHolder.Children.Add(trophyIcon);
                // artHolder has no column set, so it lands in column 0, the fixed 56 column.
                row.Children.Add(artHolder);

                Grid.SetColumn(nameStack, 1);
                nameStack.VerticalOptions = LayoutOptions.Center;
                nameStack.Spacing = 2d;

                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                nameLabel.FontFamily = "InterSemiBold";
                nameLabel.FontSize = 14d;
                nameLabel.SetValue(Label.TextColorProperty, FindRowResource("TextHeading"));
                nameStack.Children.Add(nameLabel);

                summaryLabel.SetBinding(Label.TextProperty, new Binding("Summary"));
                summaryLabel.FontFamily = "Mono";
                summaryLabel.FontSize = 11d;
                // The summary colour comes from the IsWon flag via the WonSub converter; tail
                // truncation keeps long summaries from pushing into the result column.
                summaryLabel.SetBinding(Label.TextColorProperty,
                    new Binding("IsWon", converter: (IValueConverter)FindRowResource("WonSub")));
                summaryLabel.LineBreakMode = LineBreakMode.TailTruncation;
                nameStack.Children.Add(summaryLabel);
                row.Children.Add(nameStack);

                Grid.SetColumn(resultStack, 2);
                resultStack.VerticalOptions = LayoutOptions.Center;
                resultStack.HorizontalOptions = LayoutOptions.End;

                resultLabel.SetBinding(Label.TextProperty, new Binding("Result"));
                resultLabel.FontFamily = "InterSemiBold";
                resultLabel.FontSize = 22d;
                resultLabel.HorizontalTextAlignment = TextAlignment.End;
                resultLabel.SetBinding(Label.TextColorProperty,
                    new Binding("IsWon", converter: (IValueConverter)FindRowResource("WonText")));
                resultStack.Children.Add(resultLabel);

                resultCaption.SetBinding(Label.TextProperty, new Binding("ResultLabel"));
                // The caption takes its look from the "Head" style found by key rather than from
                // local font settings.
                resultCaption.SetValue(VisualElement.StyleProperty, FindRowResource("Head"));
                resultCaption.HorizontalTextAlignment = TextAlignment.End;
                resultStack.Children.Add(resultCaption);
                row.Children.Add(resultStack);

                Grid.SetColumn(chevron, 3);
                chevron.Text = "›";
                chevron.FontSize = 18d;
                chevron.SetValue(Label.TextColorProperty, FindRowResource("TextMoreMuted"));
                chevron.VerticalOptions = LayoutOptions.Center;
                row.Children.Add(chevron);

                return row;
            }

            /// <summary>
            /// Returns the first resource matching key, checking the listed page elements in order
            /// and then the application resources. A key defined on an earlier element therefore
            /// shadows the same key further down or at application level. Null elements and a
            /// missing Application.Current are skipped, and the result is null when no dictionary
            /// holds the key.
            /// </summary>
            private object FindRowResource(string key)
            {
                // The lookup order is fixed by this array, which is rebuilt on every call.
                foreach (var element in new VisualElement[] { verticalStackLayout, panelView1, grid1, verticalStackLayout8, verticalStackLayout9, scrollView, grid12, __root })
                {
                    if (element != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }
                var appResources = Application.Current?.Resources;
                if (appResources != null && appResources.TryGetValue(key, out var appValue))
                    return appValue;
                return null;
            }
        }
    }
}
