/*
 * Builds the visual tree for one slot card on the season review page. Every data-driven value is
 * bound to whatever object becomes the card's binding context rather than assigned directly. A
 * header row holds the slot label, a wrapping strip of tabs and a ratings-by-role button. Below it
 * come an empty-state label, a row of per-player chips, a divider and a three-column summary of
 * effective CA, rise and gap to the league best. Taps and clicks go to handlers on the owning
 * page, and styles, colours and converters are fetched through Resource, which throws on an
 * unknown key.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace FMDbApp.Views;

public partial class SeasonReviewPage : ContentPage
{
    private sealed partial class RowScope
    {
        /// <summary>
        /// Each call builds a fresh, independent element tree. All Resource lookups run here during
        /// construction, so a missing key surfaces as an exception from this method rather than
        /// later during layout.
        /// </summary>
        internal object CreateSlotCard()
        {
            var card = new Border();
            // With PositionProportional, the X and Y that the CardBounds converter produces from
            // the whole bound item are fractions of the leftover space, while width and height
            // stay in device-independent units. For example, in an 800-wide parent a 200-wide card
            // with X 0.5 sits at (800 − 200) × 0.5 = 300.
            AbsoluteLayout.SetLayoutFlags(card, AbsoluteLayoutFlags.PositionProportional);
            card.SetBinding(AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter: (IValueConverter)Resource("CardBounds")));
            card.StrokeShape = new RoundRectangle { CornerRadius = 9 };
            card.SetValue(Border.StrokeProperty, Resource("Line"));
            card.Padding = new Thickness(0);
            // The fourth component is the alpha, just below 1, so anything drawn beneath the card
            // shows through faintly.
            card.BackgroundColor = new Color(0.078431375f, 0.10980392f, 0.18039216f, 0.9490196f);
            var cardTap = new TapGestureRecognizer();
            // The handler receives the Border itself as sender; the card has no tap logic of its
            // own.
            cardTap.Tapped += page.OnSlotCardTapped;
            card.GestureRecognizers.Add(cardTap);

            var body = new VerticalStackLayout
            {
                Padding = new Thickness(10, 7, 10, 8),
                Spacing = 6
            };

            // The label and the button take their natural widths, and the tabs fill what remains.
            // Because the FlexLayout wraps, extra tabs move onto a new line instead of pushing the
            // button out of the row.
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            var slotLabel = new Label
            {
                FontFamily = "Mono",
                FontSize = 10,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 1, 0, 0)
            };
            slotLabel.SetBinding(Label.TextProperty, "Label");
            slotLabel.SetValue(Label.TextColorProperty, Resource("AccentLight"));
            header.Children.Add(slotLabel);

            var tabs = new FlexLayout { Wrap = FlexWrap.Wrap };
            Grid.SetColumn(tabs, 1);
            // Bindings inside the item template resolve against each individual tab item, not the
            // card's context.
            tabs.SetBinding(BindableLayout.ItemsSourceProperty, "Tabs");
            BindableLayout.SetItemTemplate(tabs, new DataTemplate(() =>
            {
                var tab = new VerticalStackLayout
                {
                    Padding = new Thickness(4, 0, 4, 3),
                    Spacing = 2
                };
                // Every generated tab gets its own recognizer, and the tab's stack layout is what
                // reaches OnSlotTabTapped as sender.
                var tabTap = new TapGestureRecognizer();
                tabTap.Tapped += page.OnSlotTabTapped;
                tab.GestureRecognizers.Add(tabTap);

                var name = new Label { FontSize = 11 };
                name.SetBinding(Label.TextProperty, "Name");
                name.SetBinding(Label.TextColorProperty,
                    new Binding("IsSelected", converter: (IValueConverter)Resource("TabText")));
                tab.Children.Add(name);

                var underline = new BoxView { HeightRequest = 2 };
                underline.SetBinding(BoxView.ColorProperty,
                    new Binding("IsSelected", converter: (IValueConverter)Resource("PickedEdge")));
                tab.Children.Add(underline);

                return tab;
            }));
            header.Children.Add(tabs);

            var ratingsButton = new Button { Text = "\uEA59" };
            Grid.SetColumn(ratingsButton, 2);
            // The style is applied first, and the size, padding and minimum dimensions are then
            // set as local values, which take precedence over any matching setters in the style.
            ratingsButton.SetValue(VisualElement.StyleProperty, Resource("IconButtonStyle"));
            ratingsButton.FontSize = 13;
            ratingsButton.Padding = new Thickness(3);
            ratingsButton.MinimumHeightRequest = 20;
            ratingsButton.MinimumWidthRequest = 20;
            ToolTipProperties.SetText(ratingsButton, "Ratings by role");
            // This binding and the emptyLabel binding read the same HasPlayers value, one directly
            // and one through the inverse converter. As a result, exactly one of the button and
            // the "Nobody has played here" text is visible.
            ratingsButton.SetBinding(VisualElement.IsVisibleProperty, "HasPlayers");
            ratingsButton.Clicked += page.OnRatingsByRole;
            ratingsButton.VerticalOptions = LayoutOptions.Start;
            header.Children.Add(ratingsButton);

            body.Children.Add(header);

            var emptyLabel = new Label { Text = "Nobody has played here" };
            emptyLabel.SetValue(VisualElement.StyleProperty, Resource("Sub"));
            emptyLabel.FontSize = 10.5;
            emptyLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("HasPlayers", converter: (IValueConverter)Resource("InverseBooleanConverter")));
            body.Children.Add(emptyLabel);

            // The chip row does not wrap, and each chip is 64 wide with 4 of spacing. A row of n
            // chips therefore needs 64n + 4(n − 1); for example, five chips take 336.
            var chips = new HorizontalStackLayout { Spacing = 4 };
            chips.SetBinding(BindableLayout.ItemsSourceProperty, "Chips");
            BindableLayout.SetItemTemplate(chips, new DataTemplate(() =>
            {
                var chip = new Border
                {
                    WidthRequest = 64,
                    StrokeShape = new RoundRectangle { CornerRadius = 5 },
                    Padding = new Thickness(0, 3, 0, 2)
                };
                chip.SetBinding(Border.StrokeProperty,
                    new Binding("IsPicked", converter: (IValueConverter)Resource("PickedEdge")));
                chip.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("Tone", converter: (IValueConverter)Resource("Tone"), converterParameter: "tint"));
                // The chip shows its Detail text only as a tooltip, not inline.
                chip.SetBinding(ToolTipProperties.TextProperty, "Detail");

                var chipBody = new VerticalStackLayout();

                var rating = new Label
                {
                    FontFamily = "Mono",
                    FontSize = 11.5,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                rating.SetBinding(Label.TextProperty, "Rating");
                rating.SetBinding(Label.TextColorProperty,
                    new Binding("Tone", converter: (IValueConverter)Resource("Tone"), converterParameter: "plain"));
                chipBody.Children.Add(rating);

                var minutes = new Label
                {
                    FontFamily = "Mono",
                    FontSize = 8.5,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                minutes.SetBinding(Label.TextProperty, "Minutes");
                minutes.SetValue(Label.TextColorProperty, Resource("TextMuted"));
                chipBody.Children.Add(minutes);

                var season = new Label
                {
                    FontFamily = "Mono",
                    FontSize = 7.5,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                season.SetBinding(Label.TextProperty, "Season");
                season.SetValue(Label.TextColorProperty, Resource("TextMoreMuted"));
                chipBody.Children.Add(season);

                chip.Content = chipBody;
                return chip;
            }));
            body.Children.Add(chips);

            var divider = new BoxView { HeightRequest = 1 };
            divider.SetValue(BoxView.ColorProperty, Resource("LineSoft"));
            body.Children.Add(divider);

            // The star weights 1.2, 0.7 and 1.1 sum to 3.0, so a 300-wide summary splits into
            // columns of 120, 70 and 110.
            var summary = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.7, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.1, GridUnitType.Star))
                }
            };

            var caColumn = new VerticalStackLayout();
            var caTitle = new Label { Text = "EFF CA" };
            caTitle.SetValue(VisualElement.StyleProperty, Resource("Micro"));
            caColumn.Children.Add(caTitle);
            var caValue = new Label { FontFamily = "Mono", FontSize = 11 };
            caValue.SetBinding(Label.TextProperty, "EffectiveCaRange");
            caValue.SetValue(Label.TextColorProperty, Resource("TextPrimary"));
            caColumn.Children.Add(caValue);
            summary.Children.Add(caColumn);

            var riseColumn = new VerticalStackLayout();
            Grid.SetColumn(riseColumn, 1);
            var riseTitle = new Label { Text = "RISE" };
            riseTitle.SetValue(VisualElement.StyleProperty, Resource("Micro"));
            riseColumn.Children.Add(riseTitle);
            var riseValue = new Label { FontFamily = "Mono", FontSize = 11 };
            riseValue.SetBinding(Label.TextProperty, "Rise");
            // The rise figure and its colour come from separate properties, Rise and RiseTone.
            riseValue.SetBinding(Label.TextColorProperty,
                new Binding("RiseTone", converter: (IValueConverter)Resource("Tone")));
            riseColumn.Children.Add(riseValue);
            summary.Children.Add(riseColumn);

            // End alignment on both the column and its labels keeps the VS BEST figures flush with
            // the card's right edge.
            var bestColumn = new VerticalStackLayout { HorizontalOptions = LayoutOptions.End };
            Grid.SetColumn(bestColumn, 2);
            var bestTitle = new Label { Text = "VS BEST" };
            bestTitle.SetValue(VisualElement.StyleProperty, Resource("Micro"));
            bestTitle.HorizontalTextAlignment = TextAlignment.End;
            bestColumn.Children.Add(bestTitle);

            var bestValue = new Label
            {
                FontFamily = "Mono",
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.End
            };
            // A FormattedString lets one label carry two independently coloured parts. The gap is
            // coloured by GapTone and the league best is muted, with a literal space span between
            // them.
            var bestText = new FormattedString();
            var gapSpan = new Span();
            gapSpan.SetBinding(Span.TextProperty, "Gap");
            gapSpan.SetBinding(Span.TextColorProperty,
                new Binding("GapTone", converter: (IValueConverter)Resource("Tone")));
            bestText.Spans.Add(gapSpan);
            bestText.Spans.Add(new Span { Text = " " });
            var leagueBestSpan = new Span();
            leagueBestSpan.SetBinding(Span.TextProperty, "LeagueBest");
            leagueBestSpan.SetValue(Span.TextColorProperty, Resource("TextMoreMuted"));
            bestText.Spans.Add(leagueBestSpan);
            bestValue.FormattedText = bestText;
            bestColumn.Children.Add(bestValue);
            summary.Children.Add(bestColumn);

            body.Children.Add(summary);

            // The content is attached only after every child has been added, so the returned card
            // is complete.
            card.Content = body;
            return card;
        }

        /// <summary>
        /// Looks in the page's resources before the application's, so a key defined in both
        /// resolves to the page's entry. A missing key throws instead of returning null, so the
        /// failure shows when the card is built rather than as a silently unstyled or unconverted
        /// element.
        /// </summary>
        private object Resource(string key)
        {
            if (page.Resources.TryGetValue(key, out var value))
                return value;
            // Application.Current can be null when no application is running, and in that case
            // only the page's own resources are consulted before the throw.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
