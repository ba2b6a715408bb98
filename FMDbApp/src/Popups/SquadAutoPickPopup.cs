/*
 * Shows two rows of caption, value and stepper, built by Stepper, and turns the user's choice into
 * the Result task. Pressing OK reads both steppers through the functions Stepper returned, stores
 * the pair in _answer and closes. Cancel or a tap outside closes without storing anything. The
 * Closed handler then completes Result with _answer, so a caller awaiting it gets the pair or
 * null. The league line appears only when a non-empty league is given.
 */
using System.Globalization;

using CommunityToolkit.Maui.Views;

using FMDbApp.Controls;

using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

/// <summary>
/// Asks for the two numbers an auto-pick run needs: the lowest rating a
/// slot's first pick may have and the lowest its second pick may have.
/// <see cref="Result"/> gives both when OK is pressed and null when the
/// popup is closed any other way.
/// </summary>
public sealed class SquadAutoPickPopup : Popup
{
    /// <summary>
    /// Completed only from the Closed handler; TrySetResult keeps a repeated completion from
    /// throwing.
    /// </summary>
    private readonly TaskCompletionSource<(int First, int Second)?> _result = new();
    /// <summary>
    /// Stays null unless OK is pressed, which is why every other way of closing reports null.
    /// </summary>
    private (int First, int Second)? _answer;

    public SquadAutoPickPopup(string measure, int first, int second, string? league = null)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // The returned functions are called only when OK is pressed, so they read whatever the
        // steppers hold at that moment.
        var (firstRow, firstValue) = Stepper($"First pick: {measure} at least", first, "The lowest a slot's first pick may be: below it the row is left empty");
        var (secondRow, secondValue) = Stepper($"Second pick: {measure} at least", second, "The lowest a slot's second pick may be, from the players the first picks leave");

        var cancel = new Button { Text = "Cancel" };
        cancel.Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"];
        cancel.MinimumHeightRequest = 34;
        cancel.Clicked += async (_, _) => await CloseAsync();

        var ok = new Button { Text = "OK", FontSize = 13, Padding = new Thickness(18, 6), BackgroundColor = ThemeColors.Accent, TextColor = Colors.White, CornerRadius = 8, MinimumHeightRequest = 34 };
        ok.Clicked += async (_, _) =>
        {
            // Set before CloseAsync so the Closed handler, which completes Result, already sees
            // the pair; steppers left at 70 and 60 give (70, 60).
            _answer = (firstValue(), secondValue());
            await CloseAsync();
        };

        Closed += (_, _) => _result.TrySetResult(_answer);

        var panel = new Border { WidthRequest = 420, Padding = new Thickness(20, 18) };
        panel.StrokeShape = new RoundRectangle { CornerRadius = 12 };
        panel.Stroke = ThemeColors.Line;
        panel.StrokeThickness = 1;
        panel.BackgroundColor = ThemeColors.PanelBackground;
        panel.Content = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                new VerticalStackLayout { Spacing = 4, Children =
                {
                    new Label { Text = "Auto pick", FontFamily = "InterSemiBold", FontSize = 17, TextColor = ThemeColors.TextHeading },
                    new Label
                    {
                        Text = "Fills every first-team row on this tactic from the squad: the best at each position first, then the best left as the second pick.",
                        FontSize = 12,
                        TextColor = ThemeColors.TextMuted,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    new Label { Text = league, IsVisible = !string.IsNullOrEmpty(league), FontSize = 12, TextColor = ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.WordWrap },
                }},
                firstRow,
                secondRow,
                new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End, Children = { cancel, ok } },
            },
        };
        Content = panel;
    }

    /// <summary>
    /// A caller awaiting this resumes once the popup has closed.
    /// </summary>
    public Task<(int First, int Second)?> Result => _result.Task;

    /// One row: the caption, the current value and a stepper that changes it,
    /// with the tooltip on the whole row. The returned function reads the
    /// stepper's value when it is called.
    private static (View Row, Func<int> Value) Stepper(string text, int value, string tooltip)
    {
        var shown = new Label { Text = value.ToString(CultureInfo.CurrentCulture), FontFamily = "Mono", FontSize = 16, TextColor = ThemeColors.TextHeading, WidthRequest = 40, HorizontalTextAlignment = TextAlignment.End, VerticalOptions = LayoutOptions.Center };

        // Minimum and Maximum are set before Value in the initializer, so a starting value such as
        // 150 is not held to the stepper's default maximum of 100; values outside 0 to 200 are
        // held to that range.
        var stepper = new Stepper { Minimum = 0, Maximum = 200, Increment = 1, Value = value, VerticalOptions = LayoutOptions.Center };
        // Keeps the number label in step with the stepper; the cast drops any fraction.
        stepper.ValueChanged += (_, e) => shown.Text = ((int)e.NewValue).ToString(CultureInfo.CurrentCulture);

        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
        row.Add(new Label { Text = text, FontSize = 12.5, TextColor = ThemeColors.TextPrimary, VerticalOptions = LayoutOptions.Center }, column: 0);
        row.Add(shown, 1, 0);
        row.Add(stepper, 2, 0);
        ToolTipProperties.SetText(row, tooltip);
        // The lambda captures the stepper, so each call reads its current value rather than the
        // starting one.
        return (row, () => (int)stepper.Value);
    }
}
