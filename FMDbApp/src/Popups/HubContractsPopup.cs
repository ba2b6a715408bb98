/*
 * Builds a centered popup card that lists contract lines, shows a header with counts, and offers
 * Close and "All contracts" buttons. The constructor turns each line into a row through BuildRow,
 * or shows a placeholder message when the list is empty. The caller supplies three callbacks:
 * caText formats each row's number column, openPlayer runs when a row is tapped, and openPage runs
 * from the button. Both navigation paths close the popup before calling back, so the caller's
 * navigation runs only after the popup is gone.
 */
using IxreVia.ViewModels.Contracts;
using FMDbApp.Controls;
using System.Globalization;

namespace FMDbApp.Popups;

/// <summary>
/// Popup listing the squad or staff contracts that end within two years.
/// </summary>
public sealed class HubContractsPopup : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// Rows appear in the order of lines. The staff flag switches every visible wording between the
    /// staff and squad variants, and a null openPlayer leaves the rows inert.
    /// </summary>
    public HubContractsPopup(
        IReadOnlyList<ContractLine> lines,
        bool staff,
        Func<ContractLine, string> caText,
        Action<long>? openPlayer,
        Action openPage)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // The style is looked up once and reused for the header eyebrow label; a missing resource
        // key fails here, while the popup is being constructed.
        var eyebrow = (Style)Application.Current!.Resources["EyebrowLabelStyle"]!;

        var rows = new VerticalStackLayout { Spacing = 4 };
        foreach (var line in lines)
            rows.Add(BuildRow(line, staff, caText, openPlayer));
        // With an empty list, rows holds only this message and the header reads "0 within a year ·
        // 0 within two".
        if (lines.Count == 0)
        {
            rows.Add(new Label
            {
                Text = staff
                    ? "No kept staff's contracts end within two years. Mark the staff you'd keep in the Staff Planner."
                    : "No contracts in the Squad Planner end within two years.",
                FontSize = 12,
                TextColor = ThemeColors.TextMuted,
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        var open = new Button
        {
            Text = "All contracts",
            BackgroundColor = ThemeColors.Accent,
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            CornerRadius = 9,
            FontSize = 12,
            Padding = new Thickness(14, 6),
            MinimumHeightRequest = 34
        };
        var close = new Button
        {
            Text = "Close",
            Style = (Style)Application.Current.Resources["SecondaryToggleButtonStyle"],
            MinimumHeightRequest = 34
        };
        // The popup is awaited closed before openPage runs, so the page navigation does not happen
        // underneath an open popup.
        open.Clicked += async (_, _) =>
        {
            await CloseAsync();
            openPage();
        };
        close.Clicked += async (_, _) => await CloseAsync();

        // Only lines with Urgency 2 count as within a year, and every other value falls into the
        // second figure. For example, 5 lines with two at Urgency 2 give "2 within a year · 3
        // within two".
        int overdue = lines.Count(l => l.Urgency == 2);

        var card = new Border
        {
            WidthRequest = 540,
            Padding = new Thickness(20, 18),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.Line,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.PanelBackground,
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    new VerticalStackLayout
                    {
                        Spacing = 3,
                        Children =
                        {
                            new Label
                            {
                                Text = staff ? "STAFF CONTRACTS · KEPT STAFF" : "SQUAD CONTRACTS",
                                Style = eyebrow
                            },
                            new Label
                            {
                                Text = $"{overdue} within a year · {lines.Count - overdue} within two",
                                FontFamily = "InterSemiBold", FontSize = 17,
                                TextColor = ThemeColors.TextHeading
                            }
                        }
                    },
                    new ScrollView { MaximumHeightRequest = 420, Content = rows },
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        HorizontalOptions = LayoutOptions.End,
                        Children = { close, open }
                    }
                }
            }
        };

        Content = card;
    }

    /// <summary>
    /// Lays each row out in four columns: a 4-unit urgency bar, a stretching name-and-meta column,
    /// a 52-unit number column and an 84-unit end-date column.
    /// </summary>
    private Border BuildRow(ContractLine line, bool staff, Func<ContractLine, string> caText, Action<long>? openPlayer)
    {
        // The same urgency colour is used for the left bar and for the end-date text, so the two
        // always match.
        var bar = line.Urgency == 2 ? ThemeColors.DangerLight : ThemeColors.Amber;
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(4)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(52)),
                new ColumnDefinition(new GridLength(84))
            },
            ColumnSpacing = 10
        };

        // Without a column index the bar lands in column 0.
        grid.Add(new BoxView { Color = bar, CornerRadius = 2 });
        // Empty parts are dropped before joining, so a line labelled "DM" aged 27 in the youth row
        // gives "DM · 27 · youth row", and one with no age gives "DM · youth row".
        string meta = string.Join(" · ", new[] { line.Label, line.Age?.ToString(CultureInfo.CurrentCulture) ?? "" }
            .Where(s => s.Length > 0)) + (line.IsYouth ? " · youth row" : "");
        grid.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children =
            {
                new Label { Text = line.Name, FontFamily = "InterSemiBold", FontSize = 13,
                            TextColor = ThemeColors.TextHeading, LineBreakMode = LineBreakMode.TailTruncation },
                new Label { Text = meta, FontSize = 11.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.TailTruncation }
            }
        }, 1);

        // The text comes entirely from the caller's caText; only its colour is decided here,
        // turning green when IsStrong is set.
        var ca = new Label
        {
            Text = caText(line), FontFamily = "InterSemiBold", FontSize = 20,
            TextColor = line.IsStrong ? ThemeColors.Green : ThemeColors.TextHeading,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // The tooltip picks one of four texts from the staff flag combined with IsStrong, matching
        // the meaning of the number for that list.
        ToolTipProperties.SetText(ca, staff
            ? (line.IsStrong ? "Role CA 150 or more" : "Role CA in his job")
            : (line.IsStrong ? "At or above the league's best at his slot" : "Effective CA at his slot"));
        grid.Add(ca, 2);

        // The end date is formatted as day, abbreviated month and four-digit year, using the
        // current culture's month names.
        grid.Add(new Label
        {
            Text = line.Ends.ToString("d MMM yyyy", CultureInfo.CurrentCulture),
            FontFamily = "InterSemiBold", FontSize = 13,
            TextColor = bar,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalOptions = LayoutOptions.Center
        }, 3);

        var row = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            BackgroundColor = ThemeColors.Surface2,
            Padding = new Thickness(10, 7, 12, 7),
            Content = grid
        };
        // Without openPlayer the row gets neither the tap target nor the hover highlight.
        if (openPlayer != null)
        {
            // Whole row is the hit target.
            ToolTipProperties.SetText(row, $"Open {line.Name}");
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                // The popup closes first, then the tapped line's Id is passed to the caller.
                await CloseAsync();
                openPlayer(line.Id);
            };
            row.GestureRecognizers.Add(tap);
            var hover = new PointerGestureRecognizer();
            hover.PointerEntered += (_, _) => row.BackgroundColor = ThemeColors.RowHover;
            // Leaving the row restores Surface2, the same background the row starts with.
            hover.PointerExited += (_, _) => row.BackgroundColor = ThemeColors.Surface2;
            row.GestureRecognizers.Add(hover);
        }
        return row;
    }
}
