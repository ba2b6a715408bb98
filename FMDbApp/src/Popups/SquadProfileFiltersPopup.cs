/*
 * Shows, in a centred popup, the filter chips of one named profile, grouped into the shared, Now
 * and Youth tiers in that order. The header pairs an eyebrow caption and the profile name with an
 * X icon, and tapping the X closes the popup; tapping outside closes it as well. Chips, chip flows
 * and tier rows come from SquadSlotDetailView's helpers, so the popup matches the slot view. A
 * tier with no chips shows "Nothing yet" instead of an empty row.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Players;
using FMDbApp.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Popups;

public sealed class SquadProfileFiltersPopup : Popup
{
    public SquadProfileFiltersPopup(string profileName, IReadOnlyList<ProfileFilterChip> chips)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
        var eyebrow = (Style)Application.Current!.Resources["EyebrowLabelStyle"];

        // The close control is an icon label rather than a button, so it needs its own tap
        // recognizer.
        var close = new Label
        {
            Text = "\uEB55",
            FontFamily = "TablerIcons",
            FontSize = 14,
            TextColor = ThemeColors.TextMuted,
            Padding = new Thickness(6, 4),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => CloseAsync();
        close.GestureRecognizers.Add(tap);

        // The heading and the X share one row
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = "LOOKING FOR", Style = eyebrow },
                new Label { Text = profileName, FontFamily = "InterSemiBold", FontSize = 17, TextColor = ThemeColors.TextHeading, LineBreakMode = LineBreakMode.TailTruncation }
            }
        }, 0, 0);
        header.Add(close, 1, 0);

        var unit = new VerticalStackLayout { Spacing = 10 };
        // The tiers are listed as the slot view lists them: shared, then Now, then Youth.
        foreach (var (tier, kind) in new[]
        {
            (SquadSlotDetailView.SharedTier, ProfileFilterTier.Shared),
            (SquadSlotDetailView.NowTier, ProfileFilterTier.Now),
            (SquadSlotDetailView.YouthTier, ProfileFilterTier.Youth)
        })
        {
            var chipsFlow = SquadSlotDetailView.Chips();
            // Only the chips whose tier matches this row are added.
            foreach (var chip in chips.Where(c => c.Tier == kind))
                chipsFlow.Children.Add(SquadSlotDetailView.Chip(chip.Text));
            if (chipsFlow.Children.Count == 0)
                chipsFlow.Children.Add(new Label
                {
                    Text = "Nothing yet",
                    FontSize = 11,
                    TextColor = ThemeColors.TextMoreMuted,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            unit.Children.Add(SquadSlotDetailView.TierRow(tier, chipsFlow));
        }

        // A fixed width keeps the popup the same size whatever the number of chips.
        Content = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.LineSoft,
            BackgroundColor = ThemeColors.PanelBackground,
            Padding = new Thickness(18, 16),
            WidthRequest = 520,
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children = { header, unit }
            }
        };
    }
}
