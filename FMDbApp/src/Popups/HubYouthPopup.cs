/*
 * Builds a centered popup that lists youth prospects as tappable rows, one per HubYouthPlayer in
 * the given order, under a header that shows the count. The constructor builds each row with the
 * local MakeRow function, places them in a scroll view capped at 460 high, and ends with a Close
 * button. An empty list gets a muted explanatory label in place of rows. Tapping a row closes the
 * popup before passing that player's UniqueId to the open callback; hovering swaps the row
 * background.
 */
using CommunityToolkit.Maui.Views;
using FMDbApp.Controls;
using FMDbApp.ViewModels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

/// <summary>
/// Youth summary for the Hub: everyone in the Squad Planner's Youth rows, each with where he is playing
/// this season. Tap a prospect to close the popup and open him.
/// </summary>
public sealed class HubYouthPopup : CommunityToolkit.Maui.Views.Popup
{
    public HubYouthPopup(
        IReadOnlyList<HubYouthPlayer> players, Action<long> open)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // These resource lookups assume the application resources define these keys. The style is
        // fetched once and reused for the header's eyebrow label.
        var eyebrowLabelStyle = (Style)Application.Current!.Resources["EyebrowLabelStyle"]!;
        var list = new VerticalStackLayout { Spacing = 4 };
        // Rows keep the caller's order. Nothing here sorts, filters or removes duplicates.
        foreach (var player in players)
        {
            list.Add(MakeRow(player));
        }

        // When the list is empty, the explanatory text is the only child of the list. The header
        // still reads "0 prospects".
        if (players.Count == 0)
        {
            list.Add(new Label
            {
                Text = "No prospects in the Squad Planner yet. Put young players in a panel's Youth rows, and this lists where each is playing: his team, or his loan club.",
                FontSize = 12,
                TextColor = ThemeColors.TextMuted,
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        var close = new Button { Text = "Close" };
        close.Style = (Style)Application.Current.Resources["SecondaryToggleButtonStyle"]!;
        close.MinimumHeightRequest = 34;
        close.HorizontalOptions = LayoutOptions.End;
        // Closing here passes no result and calls no callback, so it differs from the close that
        // happens on a row tap.
        close.Clicked += async (_, _) => await CloseAsync();

        // The width is fixed at 520. Long names and statuses are truncated within it rather than
        // widening the popup.
        var surface = new Border
        {
            WidthRequest = 520,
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
                    new VerticalStackLayout
                    {
                        // In the header block, the count label uses the singular only for exactly
                        // one, for example "1 prospect", and otherwise the plural, for example "0
                        // prospects" or "3 prospects".
                        Spacing = 3,
                        Children =
                        {
                            new Label { Text = "YOUTH SUMMARY", Style = eyebrowLabelStyle },
                            new Label
                            {
                                Text = players.Count == 1 ? "1 prospect" : $"{players.Count} prospects",
                                FontFamily = "InterSemiBold",
                                FontSize = 17,
                                TextColor = ThemeColors.TextHeading
                            },
                            new Label
                            {
                                Text = "Everyone in the Squad Planner's Youth rows, and where each is playing this season.",
                                FontSize = 11.5,
                                TextColor = ThemeColors.TextMuted,
                                LineBreakMode = LineBreakMode.WordWrap
                            }
                        }
                    },
                    new ScrollView { MaximumHeightRequest = 460, Content = list },
                    close
                }
            }
        };

        Content = surface;

        // This local function captures both the open callback and this popup's CloseAsync. It can
        // be called above its declaration because local functions are in scope across the whole
        // constructor body.
        View MakeRow(HubYouthPlayer player)
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            // Adding without a position puts the name block in column 0, row 0, the star column
            // that takes whatever width the right column leaves.
            grid.Add(new VerticalStackLayout
            {
                Spacing = 1,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = player.Name, FontFamily = "InterSemiBold", FontSize = 13, TextColor = ThemeColors.TextHeading, LineBreakMode = LineBreakMode.TailTruncation },
                    new Label { Text = player.Detail, FontSize = 11.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.TailTruncation }
                }
            });

            // The status is capped at 200 wide, so a long status is truncated instead of crowding
            // out the name column.
            var status = new Label
            {
                Text = player.Status,
                FontFamily = "InterSemiBold",
                FontSize = 12,
                TextColor = player.StatusColor,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaximumWidthRequest = 200
            };
            ToolTipProperties.SetText(status, player.StatusTip);

            // Minutes and rating together, one right-aligned block.
            var side = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.End };
            // An empty Games string means no games label is shown. Games must not be null, because
            // its Length is read.
            if (player.Games.Length > 0)
            {
                var games = new Label { Text = player.Games, FontSize = 11.5, TextColor = ThemeColors.TextMuted };
                ToolTipProperties.SetText(games, player.GamesTip);
                side.Add(games);
            }

            // The rating is shown independently of the games label, so the right-hand block may
            // hold either one, both or neither.
            if (player.HasRating)
            {
                side.Add(new Label { Text = player.Rating, FontFamily = "InterSemiBold", FontSize = 11.5, TextColor = player.RatingColor });
            }

            // Column 1 is Auto width, so it sizes to the status and the games/rating block.
            grid.Add(new VerticalStackLayout
            {
                Spacing = 1,
                VerticalOptions = LayoutOptions.Center,
                Children = { status, side }
            }, 1, 0);

            var row = new Border { StrokeShape = new RoundRectangle { CornerRadius = 8 }, StrokeThickness = 0, BackgroundColor = ThemeColors.Surface2, Padding = new Thickness(12, 7), Content = grid };
            ToolTipProperties.SetText(row, "Open " + player.Name);
            var tap = new TapGestureRecognizer();
            // The popup is closed and awaited before open runs, so the popup is gone before the
            // player is opened.
            tap.Tapped += async (_, _) => { await CloseAsync(); open(player.UniqueId); };
            row.GestureRecognizers.Add(tap);
            var hover = new PointerGestureRecognizer();
            hover.PointerEntered += (_, _) => row.BackgroundColor = ThemeColors.RowHover;
            // On exit the background is reset to Surface2, the same colour the row starts with.
            hover.PointerExited += (_, _) => row.BackgroundColor = ThemeColors.Surface2;
            row.GestureRecognizers.Add(hover);
            return row;
        }
    }
}
