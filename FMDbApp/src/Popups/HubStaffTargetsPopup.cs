/*
 * Shows a centered popup card that lists staff targets, each as a row with name, role, detail and
 * a role CA figure formatted by the caller's caText delegate. A switch, on at start, limits the
 * list to active targets, and toggling it rebuilds the rows in place inside a scroll view. The
 * header counts all targets and the active ones once, at construction, so it does not change with
 * the filter. The planner button closes the popup before it invokes the caller's openPlanner
 * callback.
 */
using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Staff;
using FMDbApp.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

/// <summary>
/// Read-only list of staff targets with their role CA. Inactive targets can be hidden, and the Staff Planner can be
/// opened from here.
/// </summary>
public sealed class HubStaffTargetsPopup : Popup
{
    public HubStaffTargetsPopup(
        IReadOnlyList<HubStaffTarget> targets,
        Func<int?, string> caText,
        Action openPlanner)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // Application.Current is assumed non-null here, and this style key and the secondary
        // button style key must be present in the application resources.
        var eyebrow = (Style)Application.Current!.Resources["EyebrowLabelStyle"];
        var list = new VerticalStackLayout { Spacing = 4 };
        var activeOnly = new Switch { IsToggled = true, VerticalOptions = LayoutOptions.Center, Scale = 0.8 };
        // RenderRows is a local function declared below; list and activeOnly already exist at this
        // point, so the first call fills the list with the filter on.
        activeOnly.Toggled += (_, _) => RenderRows();
        RenderRows();

        int active = targets.Count(t => t.Active);
        var plannerButton = new Button
        {
            Text = "Staff Planner",
            BackgroundColor = ThemeColors.Accent,
            TextColor = Colors.White,
            CornerRadius = 9,
            FontSize = 12,
            Padding = new Thickness(14, 6),
            MinimumHeightRequest = 34,
        };
        plannerButton.Clicked += async (_, _) =>
        {
            // The popup is closed and awaited before the callback runs, so the planner opens only
            // after this popup is gone.
            await CloseAsync();
            openPlanner();
        };
        var close = new Button
        {
            Text = "Close",
            Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"],
            MinimumHeightRequest = 34,
        };
        close.Clicked += async (_, _) => await CloseAsync();

        Border card(HubStaffTarget target)
        {
            // The name column takes the remaining width and the CA column is fixed at 56, so long
            // names truncate rather than push the figure out.
            var row = new Grid { ColumnDefinitions = [new(GridLength.Star), new(new GridLength(56))], ColumnSpacing = 10 };
            var name = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
            name.Add(new Label { Text = target.Name, FontFamily = "InterSemiBold", FontSize = 13, TextColor = ThemeColors.TextHeading, LineBreakMode = LineBreakMode.TailTruncation });
            // An inactive target with role Coach and detail Age 40 reads "Coach · Age 40 · not
            // active"; active targets get no suffix.
            name.Add(new Label { Text = $"{target.Role} · {target.Detail}{(target.Active ? "" : " · not active")}", FontSize = 11.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.TailTruncation });
            row.Add(name);
            // A null RoleCa fails the pattern, so a missing CA uses the heading colour; 150 turns
            // green, 149 does not.
            bool strong = target.RoleCa is >= 150;
            var ca = new Label
            {
                Text = caText(target.RoleCa),
                FontFamily = "InterSemiBold",
                FontSize = 20,
                TextColor = strong ? ThemeColors.Green : ThemeColors.TextHeading,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };
            ToolTipProperties.SetText(ca, $"Role CA as {target.Role}");
            row.Add(ca, 1, 0);
            return new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                BackgroundColor = ThemeColors.Surface2,
                Padding = new Thickness(12, 7),
                Opacity = target.Active ? 1 : 0.6,
                Content = row
            };
        }

        void RenderRows()
        {
            // Clearing first keeps repeated toggles from stacking duplicate cards.
            list.Clear();
            var visible = activeOnly.IsToggled ? targets.Where(t => t.Active).ToList() : targets.ToList();
            foreach (var target in visible)
                list.Add(card(target));
            // The empty message separates having no targets at all from having only inactive
            // targets hidden by the filter.
            if (visible.Count == 0)
                list.Add(new Label
                {
                    Text = targets.Count == 0
                        ? "No staff targets yet. Shortlist staff for a role in the Staff Planner or Staff Search."
                        : "No active staff targets. Turn off Active only to see the rest.",
                    FontSize = 12,
                    TextColor = ThemeColors.TextMuted,
                    LineBreakMode = LineBreakMode.WordWrap,
                });
        }

        Grid BuildHeadline()
        {
            var headline = new Grid { ColumnDefinitions = [new(GridLength.Star), new(GridLength.Auto)], ColumnSpacing = 10 };
            var copy = new VerticalStackLayout { Spacing = 3 };
            copy.Children.Add(new Label { Text = "STAFF TARGETS", Style = eyebrow });
            // For example, one target reads "1 target · 1 active" and three reads "3 targets · 2
            // active".
            copy.Children.Add(new Label { Text = $"{targets.Count} target{(targets.Count == 1 ? "" : "s")} · {active} active", FontFamily = "InterSemiBold", FontSize = 17, TextColor = ThemeColors.TextHeading });
            headline.Add(copy);
            var activeToggle = new Label { Text = "Active only", FontSize = 12.5, TextColor = ThemeColors.TextMuted, VerticalOptions = LayoutOptions.Center };
            // Tapping the label flips the switch, which raises Toggled and re-renders the rows
            // just as a direct switch change does.
            activeToggle.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => activeOnly.IsToggled = !activeOnly.IsToggled) });
            headline.Add(new HorizontalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { activeToggle, activeOnly } }, 1, 0);
            return headline;
        }

        Content = new Border
        {
            WidthRequest = 480,
            Padding = new Thickness(20, 18),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.Line,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.PanelBackground,
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    BuildHeadline(),
                    new ScrollView { MaximumHeightRequest = 440, Content = list },
                    new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End, Children = { close, plannerButton } },
                }
            }
        };
    }
}
