/*
 * Builds the list item templates for the home page in code, plus the navigation target for a
 * player tap, with IL2026 silenced because every binding here uses reflection-based string paths.
 * Each template factory returns a DataTemplate whose lambda runs once per realized item, binding
 * child views to named properties of that item. The three resource lookups inside the template
 * lambdas go through FindStaticResource, so a missing key fails only when an item is first drawn,
 * not when the template is built.
 */
#pragma warning disable IL2026

using System.Collections.Generic;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Views
{
    public partial class HomePage
    {
        /// <summary>
        /// The sender is unused; the id is formatted with the invariant culture so 1234 becomes
        /// "1234" on every locale. The returned task is discarded, so navigation failures are not
        /// observed here.
        /// </summary>
        private static void NavigateToPlayer(object sender, long id)
        {
            _ = Shell.Current.GoToAsync("PlayerInformation", new ShellNavigationQueryParameters
            {
                ["playerId"] = id.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Produces a 28-by-28 rounded tile holding one centered letter, with background and
        /// tooltip taken from the item.
        /// </summary>
        private static DataTemplate CreatePortraitFaceTemplate()
        {
            return new DataTemplate(() =>
            {
                var letter = new Label
                {
                    FontFamily = "InterSemiBold",
                    FontSize = 12,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                letter.SetBinding(Label.TextProperty, new Binding("Letter"));
                // The item's Text property supplies the letter's color, not its content, so it
                // must yield a Color.
                letter.SetBinding(Label.TextColorProperty, new Binding("Text"));

                var border = new Border
                {
                    WidthRequest = 28,
                    HeightRequest = 28,
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(6) },
                    Content = letter
                };
                border.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Fill"));
                border.SetBinding(ToolTipProperties.TextProperty, new Binding("Match"));
                return border;
            });
        }

        /// <summary>
        /// Each segment is a thin bar whose width comes straight from the item's Width value, so
        /// the item, not the template, decides the scaling.
        /// </summary>
        private static DataTemplate CreateBarSegmentTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Microsoft.Maui.Thickness(2, 6)
                };
                grid.SetBinding(ToolTipProperties.TextProperty, new Binding("Tip"));

                var tap = new TapGestureRecognizer();
                // A tap runs the item's Show command with its Page value as parameter; with no
                // command bound, tapping does nothing.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("Show"));
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("Page"));
                grid.GestureRecognizers.Add(tap);

                var bar = new BoxView
                {
                    HeightRequest = 7,
                    CornerRadius = new Microsoft.Maui.CornerRadius(3.5)
                };
                bar.SetBinding(VisualElement.WidthRequestProperty, new Binding("Width"));
                bar.SetBinding(BoxView.ColorProperty, new Binding("Color"));
                grid.Children.Add(bar);
                return grid;
            });
        }

        /// <summary>
        /// Instance method because the muted color comes from this page's resources via
        /// FindStaticResource.
        /// </summary>
        private DataTemplate CreateLogCountTemplate()
        {
            return new DataTemplate(() =>
            {
                var count = new Span
                {
                    FontFamily = "InterSemiBold"
                };
                count.SetBinding(Span.TextProperty, new Binding("Count"));
                count.SetBinding(Span.TextColorProperty, new Binding("CountColor"));

                var gap = new Span
                {
                    Text = " "
                };

                var text = new Span();
                text.SetBinding(Span.TextProperty, new Binding("Text"));
                // SetValue stores the resolved color once per created label, so later resource
                // changes are not picked up.
                text.SetValue(Span.TextColorProperty, FindStaticResource("TextMuted"));

                var formatted = new FormattedString();
                formatted.Spans.Add(count);
                formatted.Spans.Add(gap);
                formatted.Spans.Add(text);

                return new Label
                {
                    FontSize = 11.5,
                    LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
                    FormattedText = formatted
                };
            });
        }

        /// <summary>
        /// Chips have a fixed width of 104, with a name area above a larger colored status.
        /// </summary>
        private DataTemplate CreateSegmentChipTemplate()
        {
            return new DataTemplate(() =>
            {
                var border = new Border
                {
                    WidthRequest = 104,
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(9) },
                    Padding = new Microsoft.Maui.Thickness(10, 7)
                };
                border.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Surface2"));
                border.SetBinding(ToolTipProperties.TextProperty, new Binding("Tip"));

                var stack = new VerticalStackLayout
                {
                    Spacing = 2
                };

                var name = new Label
                {
                    FontSize = 10.5,
                    MaxLines = 2,
                    LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap,
                    HeightRequest = 27,
                    LineHeight = 0.95
                };
                name.SetBinding(Label.TextProperty, new Binding("Name"));
                name.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
                stack.Children.Add(name);

                var status = new Label
                {
                    FontFamily = "InterSemiBold",
                    FontSize = 15,
                    LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation
                };
                status.SetBinding(Label.TextProperty, new Binding("Status"));
                status.SetBinding(Label.TextColorProperty, new Binding("StatusColor"));
                stack.Children.Add(status);

                border.Content = stack;
                return border;
            });
        }

        /// <summary>
        /// Looks in the page's resources first, then the application's, and throws if neither holds
        /// the key.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            // Application.Current is checked because it can be null, in which case only the page
            // resources are searched.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
