using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// One position slot on the pitch: every player used there, shown as a tab strip. Selecting a tab points
/// the card's chips and figures at that player.
/// </summary>
public sealed partial class SlotCard : ObservableObject {
    private readonly SeasonSlotDto _slot;
    private readonly int _season;
    private readonly IReadOnlyList<int> _years;
    private readonly IReadOnlyList<SeasonSlotPlayerDto> _order;

    /// <summary>The position name the slot carries, e.g. "AM(L)".</summary>
    public string Label => _slot.Label;

    /// <summary>Where the slot sits on the pitch graphic.</summary>
    public double Left => _slot.Left;

    public double Top => _slot.Top;

    public IReadOnlyList<SlotTab> Tabs { get; }

    /// <summary>False when nobody played in this slot at all.</summary>
    public bool HasPlayers => _order.Count > 0;

    public SeasonSlotPlayerDto? SelectedPlayer =>
        _order.Count > 0 ? _order[Math.Clamp(Selected, 0, _order.Count - 1)] : null;

    [ObservableProperty] public partial int Selected { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<SlotChip> Chips { get; private set; } = [];
    [ObservableProperty] public partial string EffectiveCaRange { get; private set; } = "–";
    [ObservableProperty] public partial string Rise { get; private set; } = "–";
    [ObservableProperty] public partial SeasonTone RiseTone { get; private set; }
    [ObservableProperty] public partial string Gap { get; private set; } = "–";
    [ObservableProperty] public partial string LeagueBest { get; private set; } = string.Empty;
    [ObservableProperty] public partial SeasonTone GapTone { get; private set; }

    private SlotCard(SeasonSlotDto slot, int season, IReadOnlyList<int> years) {
        _slot = slot;
        _season = season;
        _years = years;
        _order = Order(slot.Players, season);

        Tabs = [.. _order.Select((p, i) => new SlotTab(this, i, LastName(p.Name), p.Age))];
        Select(0);
    }

    public static SlotCard From(SeasonSlotDto slot, int season, IReadOnlyList<int> years) =>
        new(slot, season, years);

    /// <summary>
    /// Most games in the displayed season first, then most minutes in that season, then most games
    /// across all seasons.
    /// </summary>
    public static IReadOnlyList<SeasonSlotPlayerDto> Order(IEnumerable<SeasonSlotPlayerDto> players, int season) {
        // Players with no row for the displayed season sort as 0 games and 0 minutes. LINQ
        // ordering is stable, so full ties keep their input order.
        return [.. players
            .OrderByDescending(p => p.Seasons.FirstOrDefault(s => s.StartYear == season)?.Games ?? 0)
            .ThenByDescending(p => p.Seasons.FirstOrDefault(s => s.StartYear == season)?.Minutes ?? 0)
            .ThenByDescending(p => p.Seasons.Sum(s => s.Games))];
    }

    /// <summary>
    /// Points the whole card at one player.
    ///
    /// Years the player has no record for show as empty chips.
    /// </summary>
    public void Select(int index) {
        // An empty slot still gets one empty chip per year. Selected stays 0 and the figures keep
        // their "–" defaults.
        if (_order.Count == 0) {
            Chips = [.. _years.Select(y => SlotChip.Empty(y, y == _season))];
            GapTone = SeasonTone.None;
            return;
        }
        // An out-of-range index is clamped rather than rejected, e.g. 5 with three players selects
        // the third.
        index = Math.Clamp(index, 0, _order.Count - 1);
        var player = _order[index];
        Selected = index;
        // Tab indices match positions in _order, so exactly one tab ends up selected.
        foreach (var tab in Tabs) tab.IsSelected = tab.Index == index;

        Chips = [.. _years.Select(y => {
            var row = player.Seasons.FirstOrDefault(s => s.StartYear == y);
            if (row is null) return SlotChip.Empty(y, y == _season);
            // Drops the first two characters of the season label. A label shorter than two
            // characters would throw.
            var season = FmSeason.LabelForStartYear(y)[2..];
            // Ratings are stored times 100, e.g. 712 shows as "7.12".
            var rating = row.RatingX100 is { } r ? (r / 100d).ToString("0.00") : "–";
            // A zero-minute season shows no minutes text. N0 uses the current culture's digit
            // grouping, e.g. 1234 becomes "1,234'".
            var minutes = row.Minutes > 0 ? $"{row.Minutes:N0}'" : string.Empty;
            return new SlotChip(season, rating, minutes, $"{row.Games} games · {row.Minutes:N0} min",
                SeasonReviewViewModel.RatingTone(row.RatingX100), y == _season);
        })];

        // With no start value, only the current value shows. With no current value, "–" shows even
        // if a start exists.
        EffectiveCaRange = player.EffectiveCaStart is { } start && player.EffectiveCaNow is { } now
            ? $"{start} → {now}"
            : player.EffectiveCaNow?.ToString() ?? "–";
        // Negative values use the Unicode minus sign rather than a hyphen, e.g. -7 shows as "−7".
        // Zero shows "±0".
        Rise = player.EffectiveCaChange is { } change
            ? change > 0 ? $"+{change}" : change < 0 ? $"−{-change}" : "±0"
            : "–";
        RiseTone = SeasonReviewViewModel.ChangeTone(player.EffectiveCaChange);
        // Gap is the player's current value minus the league best, e.g. 140 against 152 gives −12.
        // It is null if either value is missing.
        int? gap = player.EffectiveCaNow is { } n && _slot.LeagueBest is { } league ? n - league : null;
        Gap = gap is { } g ? g > 0 ? $"+{g}" : g < 0 ? $"−{-g}" : "±0" : "–";
        LeagueBest = _slot.LeagueBest is { } l ? $"({l})" : string.Empty;
        GapTone = SeasonReviewViewModel.GapTone(gap);
    }

    /// <summary>A full name reads as its last word; a single name reads whole.</summary>
    private static string LastName(string name) => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? name;
}

/// <summary>A tab in a slot's picker, named by surname with age.</summary>
public sealed partial class SlotTab(SlotCard card, int index, string name, int age) : ObservableObject {
    public SlotCard Card { get; } = card;
    public int Index { get; } = index;
    public string Name { get; } = name;
    public int Age { get; } = age;

    [ObservableProperty] public partial bool IsSelected { get; set; }
}

/// <summary>One season of the selected player's record at a slot, as the strip shows it.</summary>
public sealed record SlotChip(string Season, string Rating, string Minutes, string Detail, SeasonTone Tone, bool IsPicked) {
    /// <summary>A season the player sits out shows as an empty chip rather than a missing one.</summary>
    public static SlotChip Empty(int year, bool picked) =>
        new(FmSeason.LabelForStartYear(year)[2..], "–", string.Empty, "Didn't play here", SeasonTone.None, picked);
}
