/*
 * Builds the home page's ambitions section in code: a carousel of goal tiles with a previous-page
 * button, a row of page dots, an empty-state label and button, and a link to the full list. Every
 * element binds to HomeViewModel. Tiles and dots are generated by BindableLayout from view-model
 * collections, using CreateAmbitionTile and CreatePageDot as item templates whose bindings read
 * AmbitionTile and HubPageDot items. Each tile's fill value passes through a shared clamping
 * converter before reaching its progress bar.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using IxreVia.ViewModels.Ambitions;
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

// The [RelayCommand] properties are bound typed as ICommand: the binding generator reads a command
// it cannot see (another generator makes it) as ICommand, and its interceptor only applies when the
// lambda returns that type.
namespace FMDbApp.Views
{
    public partial class HomePage
    {
        /// <summary>
        /// One converter instance serves every tile created by the template; it has no fields, so
        /// sharing it across tiles carries no state between them.
        /// </summary>
        private static readonly IValueConverter UnitClamp = new UnitClampConverter();

        private View BuildAmbitionsSection()
        {
            var previousButton = new Button { Text = "‹", VerticalOptions = LayoutOptions.Center };
            previousButton.SetBinding(Button.CommandProperty, static (HomeViewModel vm) => (ICommand)vm.PreviousAmbitionPageCommand);

            var tiles = new HorizontalStackLayout { Spacing = 12 };
            tiles.SetBinding(BindableLayout.ItemsSourceProperty, static (HomeViewModel vm) => vm.AmbitionTiles);
            BindableLayout.SetItemTemplate(tiles, new DataTemplate(CreateAmbitionTile));

            // The Auto column takes only the previous button's width, and the Star column gives
            // the tiles all remaining width.
            var carousel = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
            };
            carousel.Add(previousButton, 0, 0);
            carousel.Add(tiles, 1, 0);

            var dots = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
            // The dot row is hidden whenever HasAmbitionPages is false, even if AmbitionDots still
            // holds items.
            dots.SetBinding(VisualElement.IsVisibleProperty, static (HomeViewModel vm) => vm.HasAmbitionPages);
            dots.SetBinding(BindableLayout.ItemsSourceProperty, static (HomeViewModel vm) => vm.AmbitionDots);
            BindableLayout.SetItemTemplate(dots, new DataTemplate(CreatePageDot));

            var emptyLabel = new Label { Text = "No ambitions to track yet." };
            // When Ambitions is null, the null-conditional makes the path null, and
            // targetNullValue turns that into false so the label stays hidden; the link and set-up
            // button below use the same fallback.
            emptyLabel.SetBinding(VisualElement.IsVisibleProperty, static (HomeViewModel vm) => vm.Ambitions?.HasNone, targetNullValue: false);

            var allLink = new Label { TextDecorations = TextDecorations.Underline, HorizontalOptions = LayoutOptions.End };
            allLink.SetBinding(Label.TextProperty, static (HomeViewModel vm) => vm.Ambitions?.AllText);
            allLink.SetBinding(VisualElement.IsVisibleProperty, static (HomeViewModel vm) => vm.Ambitions?.HasAmbitions, targetNullValue: false);
            var allTap = new TapGestureRecognizer();
            // The link and the set-up button both call OpenCommand with AmbitionsPage as the
            // parameter, so they lead to the same destination through one command.
            allTap.SetBinding(TapGestureRecognizer.CommandProperty, static (HomeViewModel vm) => (ICommand)vm.OpenCommand);
            allTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (HomeViewModel vm) => vm.AmbitionsPage);
            allLink.GestureRecognizers.Add(allTap);

            var setUpButton = new Button { Text = "Set ambitions", HorizontalOptions = LayoutOptions.Start };
            setUpButton.SetBinding(VisualElement.IsVisibleProperty, static (HomeViewModel vm) => vm.Ambitions?.HasNone, targetNullValue: false);
            setUpButton.SetBinding(Button.CommandProperty, static (HomeViewModel vm) => (ICommand)vm.OpenCommand);
            setUpButton.SetBinding(Button.CommandParameterProperty, static (HomeViewModel vm) => vm.AmbitionsPage);

            return new VerticalStackLayout
            {
                Spacing = 8,
                Children = { carousel, dots, emptyLabel, allLink, setUpButton },
            };
        }

        private static View CreateAmbitionTile()
        {
            var tile = new Border
            {
                Padding = 12,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
            };
            // Hovering a tile shows its ProgressTip text as a tooltip on platforms that support
            // tooltips.
            tile.SetBinding(ToolTipProperties.TextProperty, static (AmbitionTile t) => t.ProgressTip);

            var tag = new Label { FontSize = 11 };
            tag.SetBinding(Label.TextProperty, static (AmbitionTile t) => t.Tag);

            var sentence = new Label { LineBreakMode = LineBreakMode.WordWrap };
            sentence.SetBinding(Label.TextProperty, static (AmbitionTile t) => t.Sentence);

            var figure = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold };
            figure.SetBinding(Label.TextProperty, static (AmbitionTile t) => t.Figure);

            var of = new Label { FontSize = 12, VerticalOptions = LayoutOptions.End };
            of.SetBinding(Label.TextProperty, static (AmbitionTile t) => t.Of);

            var bar = new ProgressBar();
            // Fill is clamped before it reaches the bar, so out-of-range or non-double values
            // cannot reach the ProgressBar's Progress property.
            bar.SetBinding(ProgressBar.ProgressProperty, static (AmbitionTile t) => t.Fill, converter: UnitClamp);

            tile.Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    tag,
                    sentence,
                    new HorizontalStackLayout { Spacing = 4, Children = { figure, of } },
                    bar,
                },
            };
            return tile;
        }

        private static View CreatePageDot()
        {
            // A height of 8 with a corner radius of 4 makes a round dot when Width is 8; a larger
            // Width stretches it into a pill. Zero stroke thickness removes the outline so only
            // the bound background colour shows.
            var dot = new Border
            {
                HeightRequest = 8,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 4 },
            };
            dot.SetBinding(ToolTipProperties.TextProperty, static (HubPageDot d) => d.Tip);

            var tap = new TapGestureRecognizer();
            // Each dot carries its own Show command and Page value, so a tap sends that dot's page
            // to its own command rather than to the page view model.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, static (HubPageDot d) => d.Show);
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (HubPageDot d) => d.Page);
            dot.GestureRecognizers.Add(tap);

            dot.SetBinding(VisualElement.WidthRequestProperty, static (HubPageDot d) => d.Width);
            dot.SetBinding(VisualElement.BackgroundColorProperty, static (HubPageDot d) => d.Color);
            return dot;
        }

        private sealed class UnitClampConverter : IValueConverter
        {
            /// <summary>
            /// Only a boxed double is clamped: 1.4 becomes 1.0 and -0.2 becomes 0.0. Null, or a
            /// boxed int such as 1, fails the pattern and yields 0.
            /// </summary>
            public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
                => value is double fill ? Math.Clamp(fill, 0d, 1d) : 0d;

            /// <summary>
            /// Returns the incoming value unchanged, without reversing the clamp.
            /// </summary>
            public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
                => value;
        }
    }
}
