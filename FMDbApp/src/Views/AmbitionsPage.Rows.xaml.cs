/*
 * Defines, in code, the item templates for two bindable layouts on the ambitions page: one for
 * ambition rows and one for past-season rows. Each template factory builds a fresh view tree per
 * item and binds it to an AmbitionRow or PastSeasonView through typed lambda bindings. The
 * ambition row shows a met, missed or can't-tell marker with summary and detail, plus a "⋯" label
 * whose tap toggles the row's IsMenuOpen flag. That flag drives the visibility of the Repeat and
 * Remove buttons. Both methods set only the item template, so items must come from the layout's
 * own items source.
 */
using IxreVia.ViewModels;
using IxreVia.ViewModels.Ambitions;
using FMDbApp.Converters;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Views;

public partial class AmbitionsPage : ContentPage
{
    private void BuildRows(VerticalStackLayout container)
    {
        // Both converters are created once per BuildRows call, outside the template factory, so
        // every row generated from this template shares the same two instances.
        var stateColor = new AmbitionStateColorConverter();
        var stateDecorations = new AmbitionStateDecorationsConverter();

        // The factory lambda runs once per item, so each row gets its own controls, bindings and
        // tap handler subscription.
        BindableLayout.SetItemTemplate(container, new DataTemplate(() =>
        {
            // The Star column takes the remaining width for the text stack, and the Auto column
            // sizes to the menu placed in column 1 below.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var text = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };

            var met = new HorizontalStackLayout { Spacing = 8 };
            // Which marker group is shown is decided only by these IsMet, IsMissed and IsCantTell
            // bindings. Nothing in the template hides one group when another is visible.
            met.SetBinding(VisualElement.IsVisibleProperty, static (AmbitionRow item) => item.IsMet);
            var metMark = new Label
            {
                Text = "✓",
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The mark and the summary both bind State through the same converter, but only the
            // mark passes "Mark" as the parameter, so the converter can return a different colour
            // for each.
            metMark.SetBinding(Label.TextColorProperty, static (AmbitionRow item) => item.State, converter: stateColor, converterParameter: "Mark");
            var metSummary = new Label
            {
                FontSize = 16,
                VerticalTextAlignment = TextAlignment.Center
            };
            metSummary.SetBinding(Label.TextColorProperty, static (AmbitionRow item) => item.State, converter: stateColor);
            metSummary.SetBinding(Label.TextProperty, static (AmbitionRow item) => item.Summary);
            metSummary.SetBinding(Label.TextDecorationsProperty, static (AmbitionRow item) => item.State, converter: stateDecorations);
            met.Children.Add(metMark);
            met.Children.Add(metSummary);
            text.Children.Add(met);

            var missed = new HorizontalStackLayout { Spacing = 8 };
            missed.SetBinding(VisualElement.IsVisibleProperty, static (AmbitionRow item) => item.IsMissed);
            var missedMark = new Label
            {
                Text = "✗",
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center
            };
            missedMark.SetBinding(Label.TextColorProperty, static (AmbitionRow item) => item.State, converter: stateColor, converterParameter: "Mark");
            var missedSummary = new Label
            {
                FontSize = 16,
                VerticalTextAlignment = TextAlignment.Center
            };
            missedSummary.SetBinding(Label.TextColorProperty, static (AmbitionRow item) => item.State, converter: stateColor);
            missedSummary.SetBinding(Label.TextProperty, static (AmbitionRow item) => item.Summary);
            missed.Children.Add(missedMark);
            missed.Children.Add(missedSummary);
            text.Children.Add(missed);

            var cantTell = new Label
            {
                Text = "?",
                FontSize = 18
            };
            // The "?" label has no Summary beside it, unlike the met and missed groups.
            cantTell.SetBinding(VisualElement.IsVisibleProperty, static (AmbitionRow item) => item.IsCantTell);
            text.Children.Add(cantTell);

            var detail = new Label
            {
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap
            };
            detail.SetBinding(Label.TextProperty, static (AmbitionRow item) => item.Detail);
            text.Children.Add(detail);
            row.Children.Add(text);

            var menu = new VerticalStackLayout { Spacing = 6 };
            var menuLabel = new Label
            {
                Text = "⋯",
                FontSize = 22,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End
            };
            var menuTapGesture = new TapGestureRecognizer();
            // The handler is a page method, so the tap needs no command. It works out which row
            // was tapped from the sender's binding context.
            menuTapGesture.Tapped += OnMenuTapped;
            menuLabel.GestureRecognizers.Add(menuTapGesture);
            menu.Children.Add(menuLabel);

            var menuItems = new VerticalStackLayout { Spacing = 6 };
            // The Repeat and Remove buttons appear only while IsMenuOpen is true, which
            // OnMenuTapped flips.
            menuItems.SetBinding(VisualElement.IsVisibleProperty, static (AmbitionRow item) => item.IsMenuOpen);
            var repeatButton = new Button();
            repeatButton.SetBinding(Button.TextProperty, static (AmbitionRow item) => item.RepeatText);
            repeatButton.SetBinding(Button.IsVisibleProperty, static (AmbitionRow item) => item.CanRepeat);
            repeatButton.SetBinding(Button.CommandProperty, static (AmbitionRow item) => item.RepeatCommand);
            // The lambda returns the item itself, so RepeatCommand receives the whole AmbitionRow
            // as its parameter, and RemoveCommand below does the same.
            repeatButton.SetBinding(Button.CommandParameterProperty, static (AmbitionRow item) => item);
            var removeButton = new Button { Text = "Remove" };
            removeButton.SetBinding(Button.CommandProperty, static (AmbitionRow item) => item.RemoveCommand);
            removeButton.SetBinding(Button.CommandParameterProperty, static (AmbitionRow item) => item);
            menuItems.Children.Add(repeatButton);
            menuItems.Children.Add(removeButton);
            menu.Children.Add(menuItems);
            row.Children.Add(menu);
            // The text stack is never given a column, so it stays in column 0 by default.
            Grid.SetColumn(menu, 1);

            return row;
        }));
    }

    private void OnMenuTapped(object? sender, TappedEventArgs e)
    {
        // The sender is matched by pattern, and taps from an element whose BindingContext is not
        // an AmbitionRow are ignored. Each tap inverts the flag, so a second tap on the same row
        // hides the menu again.
        if (sender is BindableObject { BindingContext: AmbitionRow item })
            item.IsMenuOpen = !item.IsMenuOpen;
    }

    private void BuildPastSeasonRows(VerticalStackLayout container)
    {
        BindableLayout.SetItemTemplate(container, new DataTemplate(() =>
        {
            // The three equal Star columns split the width evenly among season, place and score.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10,
                Padding = new Thickness(0, 6)
            };
            var season = new Label { FontSize = 14, TextColor = Colors.Silver };
            var where = new Label { FontSize = 14, TextColor = Colors.Silver };
            // Only the score is bold. All three labels use a fixed silver colour rather than a
            // bound one.
            var score = new Label { FontSize = 14, TextColor = Colors.Silver, FontAttributes = FontAttributes.Bold };
            season.SetBinding(Label.TextProperty, static (PastSeasonView item) => item.Season);
            where.SetBinding(Label.TextProperty, static (PastSeasonView item) => item.Where);
            score.SetBinding(Label.TextProperty, static (PastSeasonView item) => item.Score);
            row.Children.Add(season);
            row.Children.Add(where);
            row.Children.Add(score);
            // Column indices can be set after the children are added. The season label stays in
            // column 0 by default.
            Grid.SetColumn(where, 1);
            Grid.SetColumn(score, 2);
            return row;
        }));
    }
}
