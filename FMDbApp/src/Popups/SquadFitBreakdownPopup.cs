using CommunityToolkit.Maui.Views;

using FMDbApp.Controls;

using FMScoring;

using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

/// <summary>
/// What lies behind a player's squad fit label: each reason that moved it,
/// with its signed effect, and what each group scored him.
/// </summary>
public sealed class SquadFitBreakdownPopup : Popup
{
    public SquadFitBreakdownPopup(string playerName, SquadFitBreakdownText text)
    {
        // Fails before any view is built. playerName is not checked.
        ArgumentNullException.ThrowIfNull(text);

        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // Effect, reason, two columns: the whole point of the list is that the
        // columns line up, so it is a grid and not a stack per line.
        var reasons = new Grid { ColumnDefinitions = { new ColumnDefinition(64), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10, RowSpacing = 5 };
        // Reasons keep their given order. When there are none, no rows are added and the section
        // holding the grid is hidden.
        foreach (var reason in text.Reasons)
        {
            // Taken before the row is added, this count is the new row's index: with two rows
            // already, the next reason goes on row 2.
            var row = reasons.RowDefinitions.Count;
            reasons.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            reasons.Add(new Label { Text = reason.Effect, FontFamily = "Mono", FontSize = 12, HorizontalTextAlignment = TextAlignment.End, TextColor = EffectColor(reason.Effect) }, 0, row);
            reasons.Add(new Label { Text = reason.Text, FontSize = 12.5, TextColor = ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.WordWrap }, 1, row);
        }

        // Hides the heading as well when there are no groups, so no empty title is shown.
        var groups = new VerticalStackLayout { Spacing = 3, IsVisible = text.Groups.Count > 0 };
        groups.Add(Heading("How each group scored him"));
        foreach (var group in text.Groups)
        {
            groups.Add(new Label { Text = group, FontSize = 12, TextColor = ThemeColors.TextMuted });
        }

        var close = new Button { Text = "Close" };
        close.Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"];
        close.HorizontalOptions = LayoutOptions.Start;
        close.Clicked += async (_, _) => await CloseAsync();

        var panel = new Border { WidthRequest = 600, Padding = 18 };
        panel.StrokeShape = new RoundRectangle { CornerRadius = 8 };
        panel.Stroke = (Color)Application.Current!.Resources["PanelBorder"];
        panel.BackgroundColor = (Color)Application.Current!.Resources["PanelBackground"];
        // Caps the panel's height, so a long list of reasons or groups scrolls instead of growing
        // the popup past 640.
        var panelScroll = new ScrollView { MaximumHeightRequest = 640 };
        var panelContent = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                new Label { Text = $"Squad fit: {text.Label}", Style = (Style)Application.Current!.Resources["SubHeadline"] },
                new Label { Text = playerName, FontSize = 12, TextColor = ThemeColors.TextMuted },
                new Label { Text = text.Headline, FontSize = 13, TextColor = ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.WordWrap },
                new Label { Text = text.ScoreLine, FontSize = 12, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.WordWrap },
                new VerticalStackLayout { Spacing = 6, IsVisible = text.Reasons.Count > 0, Children = { Heading(text.ReasonsTitle), reasons } },
                groups,
                new Label { Text = text.Note, FontSize = 11, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.WordWrap },
                close,
            },
        };
        panelScroll.Content = panelContent;
        panel.Content = panelScroll;
        this.Content = panel;
    }

    /// <summary>
    /// Wraps, so a long ReasonsTitle stays inside the 600-wide panel.
    /// </summary>
    private static Label Heading(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        TextColor = ThemeColors.TextPrimary,
        LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>
    /// Green for an effect that raised the fit (a <c>+</c> other than
    /// <c>+0</c>), red for one starting with <c>-</c>, <c>x</c> or <c>=</c>,
    /// and muted for everything else.
    /// </summary>
    private static Color EffectColor(string effect)
        => effect.StartsWith('+') && effect != "+0" ? ThemeColors.Green
            : effect.StartsWith('-') || effect.StartsWith('x') || effect.StartsWith('=') ? ThemeColors.DangerLight
            : ThemeColors.TextMuted;
}
