/*
 * Builds a popup that lists the transfer target lines of a SquadTransferSpend. A header shows the
 * total cost and the number of targets. The rows below are split into now and youth groups when
 * the spend is mixed, or shown as one untitled group otherwise, and a note appears when there are
 * no lines. The local functions AddGroup and Row both append to the captured `list` stack and use
 * the `eyebrow` style, so both must be assigned before the first AddGroup call. Tapping a row
 * closes the popup and then passes that line to `open`.
 */
using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

/// <summary>
/// The targets behind the squad sheet's transfer figure, each row opening that player's profile.
/// </summary>
public sealed class SquadTargetsPopup : Popup
{
    public SquadTargetsPopup(SquadTransferSpend spend, Action<SquadTargetLine> open)
    {
        Style eyebrow = (Style)Application.Current!.Resources["EyebrowLabelStyle"];
        VerticalStackLayout list = new() { Spacing = 4 };

        // Where keeps the original order of the lines, and an empty group is skipped inside
        // AddGroup, so a mixed spend with no youth lines shows only the now group.
        if (spend.IsMixed)
        {
            AddGroup("Now targets", spend.Lines.Where(l => !l.IsYouth).ToList());
            AddGroup("Youth targets", spend.Lines.Where(l => l.IsYouth).ToList());
        }
        else
        {
            // An empty title makes AddGroup add the rows with no heading label.
            AddGroup(string.Empty, spend.Lines);
        }

        // AddGroup adds nothing for an empty list, so without this note the scroll area would be
        // blank.
        if (spend.Lines.Count == 0)
        {
            list.Add(new Label
            {
                Text = "No targets yet. Put shortlisted players in a panel's Transfers or youth target rows.",
                FontSize = 12,
                TextColor = ThemeColors.TextMuted,
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        Button close = new() { Text = "Close", Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"], MinimumHeightRequest = 34, HorizontalOptions = LayoutOptions.End };
        close.Clicked += async (_, _) => await CloseAsync();

        Border root = new()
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
                        Spacing = 3,
                        Children =
                        {
                            new Label { Text = "TRANSFER TARGETS", Style = eyebrow },
                            new Label { Text = $"{SquadFormat.Money(spend.CostGbp)} for {spend.Targets} {(spend.Targets == 1 ? "target" : "targets")}", FontFamily = "InterSemiBold", FontSize = 17, TextColor = ThemeColors.TextHeading },
                            new Label
                            {
                                Text = "Asking prices as the save has them. Not for sale, unpriced and later-window targets are not counted.",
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

        // Dismissing by an outside tap closes the popup without calling `open`.
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
        Content = root;

        void AddGroup(string title, IReadOnlyList<SquadTargetLine> lines)
        {
            if (lines.Count == 0)
            {
                return;
            }

            if (title.Length > 0)
            {
                // Lines with no counted amount add 0. For example, lines of 5,000,000 and null sum
                // to 5,000,000, and the heading reads "NOW TARGETS · " followed by that money
                // text.
                long sum = lines.Sum(l => l.CountedGbp ?? 0);
                // The money suffix is dropped when the sum is 0. The 10-unit top margin applies
                // only when rows are already present, which separates the youth heading from the
                // now group above it.
                list.Add(new Label { Style = eyebrow, Text = sum > 0 ? $"{title.ToUpperInvariant()} · {SquadFormat.Money(sum)}" : title.ToUpperInvariant(), Margin = new Thickness(0, list.Count > 0 ? 10 : 0, 0, 2) });
            }

            foreach (SquadTargetLine line in lines)
            {
                list.Add(Row(line));
            }
        }

        Border Row(SquadTargetLine line)
        {
            Grid grid = new() { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The star column holds the name and details and truncates them, while the auto column
            // keeps the price at its full width.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.Add(new VerticalStackLayout
            {
                Spacing = 1,
                Children =
                {
                    new Label { Text = line.Name, FontFamily = "InterSemiBold", FontSize = 13, TextColor = ThemeColors.TextHeading, LineBreakMode = LineBreakMode.TailTruncation },
                    new Label { Text = $"{line.Position} · {line.Age} · {line.Club}{(line.IsLater ? " · a later window" : string.Empty)}", FontSize = 11.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.TailTruncation }
                }
            }, 0, 0);

            grid.Add(new Label
            {
                Text = line.Price,
                FontFamily = "InterSemiBold",
                FontSize = 13,
                TextColor = line.CountedGbp is null ? ThemeColors.TextMoreMuted : ThemeColors.TextHeading,
                VerticalOptions = LayoutOptions.Center
            }, 1, 0);

            Border row = new()
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                BackgroundColor = ThemeColors.Surface2,
                Padding = new Thickness(12, 7),
                Content = grid
            };
            ToolTipProperties.SetText(row, "Open " + line.Name);
            // The popup is closed before `open` runs, so the profile opens after the popup has
            // gone.
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => { await CloseAsync(); open(line); }) });
            PointerGestureRecognizer hover = new();
            hover.PointerEntered += (_, _) => row.BackgroundColor = ThemeColors.RowHover;
            // Leaving the row restores Surface2, which must match the row's starting background.
            hover.PointerExited += (_, _) => row.BackgroundColor = ThemeColors.Surface2;
            row.GestureRecognizers.Add(hover);
            return row;
        }
    }
}
