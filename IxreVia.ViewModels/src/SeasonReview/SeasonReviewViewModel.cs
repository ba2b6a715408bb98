using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.SeasonReview;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// The review of one season of a career: its competitions, trend tiles, who
/// grew and who faded, the formation's slot cards, the top performers and the
/// youth players, with full-screen popups for the details.
/// </summary>
public sealed partial class SeasonReviewViewModel : PageViewModel
{
    private readonly ISeasonReviewSource _source;
    private readonly ICareerContext _careers;

    /// <summary>How many seasons a slot card looks back over.</summary>
    public const int SeasonsShown = 3;

    /// <summary>Average rating ×100 from which a player counts as a top performer.</summary>
    public const int TopRatingX100 = 700;
    /// <summary>
    /// Average rating ×100 from which a rating counts as mid, 6.70; below it is poor.
    /// </summary>
    public const int MidRatingX100 = 670;
    /// <summary>
    /// Effective CA a youth player must gain to count as grown.
    /// </summary>
    public const int YouthGrewBy = 3;
    public const int YouthShown = 10;
    public const int MoversShown = 3;

    /// <summary>
    /// How far under the average a gap still counts as mid rather than poor.
    /// </summary>
    public const int CloseGap = 5;

    public SeasonReviewViewModel(ISeasonReviewSource source, ICareerContext careers)
    {
        _source = source;
        _careers = careers;
        SaveName = string.Empty;
        StatusLine = string.Empty;
        Seasons = Array.Empty<SeasonOption>();
        Competitions = Array.Empty<CompetitionLine>();
        Tiles = Array.Empty<TrendTile>();
        Risers = Array.Empty<MoverLine>();
        Fallers = Array.Empty<MoverLine>();
        Slots = Array.Empty<SlotCard>();
        FormationLine = string.Empty;
        PositionMarkers = Array.Empty<PositionMarker>();
        PositionPitch = PitchWindow.Whole;
        TopPerformers = Array.Empty<PlayerLine>();
        TopPerformersLine = string.Empty;
        Youth = Array.Empty<PlayerLine>();
        YouthLine = string.Empty;
        MoversEmptyLine = string.Empty;
        PopupTitle = string.Empty;
        PopupSubtitle = string.Empty;
        PopupPlayers = Array.Empty<PlayerLine>();
        PopupRisers = Array.Empty<MoverLine>();
        PopupFallers = Array.Empty<MoverLine>();
        PopupTable = Array.Empty<SeasonTableRowDto>();
        PopupTies = Array.Empty<SeasonTieDto>();
    }

    [ObservableProperty] public partial bool IsBusy { get; private set; }
    [ObservableProperty] public partial string SaveName { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string StatusLine { get; private set; }

    public bool HasSeason => _review is not null;
    public bool HasStatus => StatusLine.Length > 0;

    [ObservableProperty] public partial IReadOnlyList<SeasonOption> Seasons { get; private set; }
    [ObservableProperty] public partial int? SelectedSeason { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<CompetitionLine> Competitions { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<TrendTile> Tiles { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<MoverLine> Risers { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<MoverLine> Fallers { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<SlotCard> Slots { get; private set; }
    public bool HasSlots => Slots.Count > 0;
    /// <summary>The formation the cards lead with, or a hint to set up a tactic.</summary>
    [ObservableProperty] public partial string FormationLine { get; private set; }
    /// <summary>
    /// The field, with one mark per position line of the picked player.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<PositionMarker> PositionMarkers { get; private set; }
    public bool HasPositionMarkers => PositionMarkers.Count > 0;
    /// <summary>
    /// Which part of the pitch the markers span.
    /// </summary>
    [ObservableProperty] public partial PitchWindow PositionPitch { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<PlayerLine> TopPerformers { get; private set; }
    public bool HasTopPerformers => TopPerformers.Count > 0;
    /// <summary>"4 of 31 averaged 7.00 or better" — names the line it used.</summary>
    [ObservableProperty] public partial string TopPerformersLine { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<PlayerLine> Youth { get; private set; }
    public bool HasYouth => Youth.Count > 0;
    [ObservableProperty] public partial string YouthLine { get; private set; }
    /// <summary>Empty when the squad has measured players or no players; says what is missing otherwise.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMoversEmptyLine))]
    public partial string MoversEmptyLine { get; private set; }
    public bool HasMoversEmptyLine => MoversEmptyLine.Length > 0;

    /// <summary>
    /// Which of the popups below is open, and what it says.
    /// </summary>
    [ObservableProperty] public partial SeasonPopup Popup { get; private set; }
    [ObservableProperty] public partial string PopupTitle { get; private set; }
    [ObservableProperty] public partial string PopupSubtitle { get; private set; }
    public bool IsPopupOpen => Popup != SeasonPopup.None;

    [ObservableProperty] public partial IReadOnlyList<PlayerLine> PopupPlayers { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<MoverLine> PopupRisers { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<MoverLine> PopupFallers { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<SeasonTableRowDto> PopupTable { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<SeasonTieDto> PopupTies { get; private set; }

    private CareerHandle? _loaded;
    private SeasonReviewDto? _review;

    /// <summary>Loads again only when the career's data changed since the last load.</summary>
    public async Task EnsureLoadedAsync()
    {
        var handle = await _careers.EnsureLoadedAsync();
        // A missing career keeps whatever the page shows; an unchanged one is not read again.
        if (handle is null || handle.IsSameData(_loaded))
            return;

        await LoadAsync();
    }

    /// <summary>
    /// Loads the current career and opens the first season the source lists.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        var handle = await _careers.EnsureLoadedAsync();
        SaveName = handle?.SaveLabel ?? string.Empty;
        // Remembered even when the career is not ready, so the next EnsureLoadedAsync compares
        // against it.
        _loaded = handle;

        if (handle is null || !handle.IsReady)
        {
            Show(null, Array.Empty<int>());
            StatusLine = handle?.Unavailable ?? "No career is selected.";
            return;
        }

        // The first season the source lists is the one the page opens on.
        var seasons = await _source.SeasonsAsync();
        // An empty season list gives null, which shows the "nothing to review yet" status instead
        // of reading a season.
        await ShowSeasonAsync(seasons is [{ } first, ..] ? first : null, seasons);
    }

    [RelayCommand]
    public async Task SelectSeasonAsync(int startYear)
    {
        // Picking the season already shown does nothing, so no second read.
        if (startYear == SelectedSeason) return;

        await ShowSeasonAsync(startYear, Seasons.Select(static s => s.StartYear).ToList());
    }

    private async Task ShowSeasonAsync(int? startYear, IReadOnlyList<int> seasons)
    {
        if (startYear is not { } year)
        {
            Show(null, seasons);
            StatusLine = "Nothing to review yet: the app has not read a save from this career.";
            return;
        }

        IsBusy = true;
        try
        {
            var review = await _source.ReadAsync(year);
            // The year is passed even when nothing was read, so the picker still marks the year
            // that was asked for.
            Show(review, seasons, year);

            StatusLine = review is null
                ? $"Nothing was read for {FmSeason.LabelForStartYear(year)}."
                : string.Empty;
        }
        finally
        {
            // Cleared in finally so a failing read does not leave the page busy; the exception
            // still reaches the caller.
            IsBusy = false;
        }
    }

    public void Show(SeasonReviewDto? review, IReadOnlyList<int> seasons, int? selected = null)
    {
        _review = review;
        // The review's own start year wins over the one asked for.
        SelectedSeason = review?.StartYear ?? selected;

        // Sorted by year whatever order the source gives.
        Seasons = seasons
            .OrderBy(y => y)
            .Select(y => new SeasonOption(y, FmSeason.LabelForStartYear(y), y == SelectedSeason))
            .ToArray();

        Competitions = review is null
            ? Array.Empty<CompetitionLine>()
            : CompetitionLine.From(review.Competitions);

        Tiles = review is null ? Array.Empty<TrendTile>() : TrendTile.From(review.Totals, review.StartYear);

        var squad = review?.Squad ?? Array.Empty<SeasonPlayerDto>();
        // Players with no change read are left out of both mover lists.
        var played = squad.Where(p => p.EffectiveCaChange is not null).ToList();

        Risers = Growing(played.Where(p => p.EffectiveCaChange > 0)).Take(MoversShown).Select(MoverLine.From).ToList();

        // The message shows only when the squad has players but none was measured. That also means
        // review is not null here, since an empty squad stands for a missing review.
        MoversEmptyLine = played.Count > 0 || squad.Count == 0
            ? string.Empty
            : $"Nothing to measure from: the app has no reading of this squad from the start of {FmSeason.LabelForStartYear(review!.StartYear)} or the end of the season before. It keeps one from every save it reads, so next season will have one.";
        Fallers = Fading(played).Take(MoversShown).Select(MoverLine.From).ToList();

        Slots = review is null
            ? Array.Empty<SlotCard>()
            : review.Slots.Select(s => SlotCard.From(s, review.StartYear, SeasonYears(review))).ToList();

        FormationLine = review?.Formation is { } formation
            ? $"{formation} · your Squad Planner tactic"
            : "Set up a tactic in the Squad Planner to see it here";

        // A null rating never passes this test, so unrated players are never top performers. 700 /
        // 100d prints as 7.00.
        var ranked = ByRating(squad.Where(p => p.RatingX100 >= TopRatingX100)).Select(PlayerLine.From).ToList();
        TopPerformers = ranked;
        TopPerformersLine = $"{ranked.Count} of {squad.Count} averaged {TopRatingX100 / 100d:0.00} or better";

        var youth = review?.Youth ?? Array.Empty<SeasonPlayerDto>();
        // A null change fails the test, so only measured players gaining 3 or more are counted.
        var grown = Growing(youth.Where(p => p.EffectiveCaChange >= YouthGrewBy)).ToList();
        Youth = grown.Take(YouthShown).Select(PlayerLine.From).ToList();
        YouthLine = $"{Youth.Count} of {youth.Count} grew by {YouthGrewBy}+ · {youth.Count(p => p.LoanClub is not null)} out on loan";

        // A popup from the previous season would otherwise stay open over the new data.
        ClosePopup();
        RaiseChanged();
    }

    /// <summary>
    /// The seasons a slot card looks back over, ending with the reviewed one.
    /// </summary>
    private static IReadOnlyList<int> SeasonYears(SeasonReviewDto review)
    {
        // For a start year of 2025 and three seasons shown, this gives 2023, 2024, 2025.
        return Enumerable.Range(review.StartYear - SeasonsShown + 1, SeasonsShown).ToList();
    }

    /// <summary>
    /// Best average rating first, then position, then the name in ordinal
    /// order, so the order does not swap between two reads of the same save.
    /// </summary>
    public static IEnumerable<SeasonPlayerDto> ByRating(IEnumerable<SeasonPlayerDto> players) =>
        players.OrderByDescending(p => p.RatingX100 ?? int.MinValue)
            .ThenBy(p => PositionOrder(p.Position))
            .ThenBy(p => p.Name, StringComparer.Ordinal);

    /// <summary>
    /// The position sort order, goalkeeper first and strikers last.
    /// </summary>
    private readonly static string[] Positions =
    [
        "GK", "DR", "DC", "DL", "FB", "WBR", "WBL", "WB", "DM", "MR", "MC", "ML",
        "AMR", "AMC", "AML", "W", "ST",
    ];

    /// <summary>
    /// Only players who lost effective CA; most lost first, ties broken by minutes.
    /// </summary>
    private static IEnumerable<SeasonPlayerDto> Fading(IEnumerable<SeasonPlayerDto> players) =>
        players.Where(p => p.EffectiveCaChange < 0)
            .OrderBy(p => p.EffectiveCaChange)
            .ThenByDescending(p => p.Minutes);

    /// <summary>
    /// Most effective CA gained first; ties broken by minutes.
    /// </summary>
    private static IEnumerable<SeasonPlayerDto> Growing(IEnumerable<SeasonPlayerDto> players) =>
        players.OrderByDescending(p => p.EffectiveCaChange ?? int.MinValue)
            .ThenByDescending(p => p.Minutes);

    public static int PositionOrder(string position)
    {
        int i = Array.IndexOf(Positions, position);
        // An unknown position gets 17, the array's length, so it sorts after every listed one.
        return i >= 0 ? i : Positions.Length;
    }

    /// <summary>
    /// At or above the top line is good, at or above the mid line is mid,
    /// below it is poor; unset has no colour.
    /// </summary>
    public static SeasonTone RatingTone(int? ratingX100) => ratingX100 switch
    {
        null => SeasonTone.None,
        >= TopRatingX100 => SeasonTone.Good,
        >= MidRatingX100 => SeasonTone.Mid,
        _ => SeasonTone.Poor,
    };

    /// <summary>
    /// Level with the average or above is good, a little under it is mid,
    /// further behind is poor.
    /// </summary>
    public static SeasonTone GapTone(int? gap) => gap switch
    {
        null => SeasonTone.None,
        >= 0 => SeasonTone.Good,
        >= -CloseGap => SeasonTone.Mid,
        _ => SeasonTone.Poor,
    };

    /// <summary>Growth is good, loss is poor, and nothing read is not a colour.</summary>
    public static SeasonTone ChangeTone(int? change) => change switch
    {
        null => SeasonTone.None,
        > 0 => SeasonTone.Good,
        0 => SeasonTone.None,
        _ => SeasonTone.Poor,
    };

    private void Open(SeasonPopup popup, string title, string subtitle)
    {
        PopupTitle = title;
        PopupSubtitle = subtitle;
        // Set after the title and subtitle so the popup never opens with the previous texts.
        Popup = popup;
        // IsPopupOpen is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(IsPopupOpen));
    }

    /// <summary>
    /// Asks the host to show the player with this unique id.
    /// </summary>
    public event EventHandler<long>? PlayerOpenRequested;

    public void OpenPlayer(long uniqueId)
    {
        PlayerOpenRequested?.Invoke(this, uniqueId);
    }

    /// <summary>
    /// A league opens its table, a cup opens the ties of its run.
    /// </summary>
    [RelayCommand]
    public void OpenCompetition(CompetitionLine? line)
    {
        // A line that matches no competition of this review opens nothing.
        var c = _review?.Competitions.FirstOrDefault(c => c.CompetitionId == line?.CompetitionId);
        if (c is null || _review is null)
            return;

        string label = FmSeason.LabelForStartYear(_review.StartYear);

        if (c.IsLeague)
        {
            PopupTable = c.Table;
            Open(SeasonPopup.LeagueTable, $"{c.Name} · {label}",
                line!.Summary);
            return;
        }

        PopupTies = c.Ties;
        // A cup's subtitle is "Winners" or the round it went out in.
        Open(SeasonPopup.CupRun, $"{c.Name} · {label}", c.IsWon ? "Winners" : $"Went out: {c.Round}");
    }

    /// <summary>
    /// Opens the whole lists of risers and fallers, not only the few the tile shows.
    /// </summary>
    [RelayCommand]
    public void OpenMovers()
    {
        var played = (_review?.Squad ?? [])
            .Where(p => p.EffectiveCaChange is not null).ToList();

        // Here only players who gained appear, and every one of them, not only the first three.
        PopupRisers = Growing(played.Where(p => p.EffectiveCaChange > 0))
            .Select(MoverLine.From).ToList();
        PopupFallers = Fading(played)
            .Select(MoverLine.From).ToList();

        Open(SeasonPopup.Movers, "Who grew and who faded",
            $"Effective CA, start → end of {SeasonLabel}, every first-team player");
    }

    /// <summary>
    /// Every player of the season's squad, by average rating, then position.
    /// </summary>
    [RelayCommand]
    public void OpenWholeSquad()
    {
        // The whole squad, including players with no rating, who come last.
        PopupPlayers = ByRating(_review?.Squad ?? []).Select(PlayerLine.From).ToList();
        Open(SeasonPopup.WholeSquad, "Whole squad",
            $"{SeasonLabel} · by average rating, then position");
    }

    /// <summary>Opens the whole youth list, most growth first.</summary>
    [RelayCommand]
    public void OpenYouth()
    {
        // Youth with no change read sort last.
        PopupPlayers = Growing(_review?.Youth ?? []).Select(PlayerLine.From).ToList();
        Open(SeasonPopup.Youth, "Youth & loans", $"Every under-23 outside the first team · most growth first");
    }

    [RelayCommand]
    public void ClosePopup()
    {
        // Nothing to close, so no change notifications are raised.
        if (Popup == SeasonPopup.None) return;
        Popup = SeasonPopup.None;
        OnPropertyChanged(nameof(IsPopupOpen));
    }

    private string SeasonLabel => _review is null
        ? string.Empty
        : FmSeason.LabelForStartYear(_review.StartYear);

    /// <summary>
    /// Opens the picked player's position lines on the pitch, with his
    /// appearances and starts in the subtitle.
    /// </summary>
    [RelayCommand]
    public void OpenRatingsByRole(SlotCard? card)
    {
        // A card with no picked player opens nothing.
        if (card?.SelectedPlayer is not { } picked) return;

        var played = _review?.Positions?.FirstOrDefault(p => p.UniqueId == picked.UniqueId);
        var positions = played?.Positions
            ?? Array.Empty<SeasonPositionLineDto>();

        // The window has to be worked out before the markers, because each marker is placed
        // relative to it.
        PositionPitch = PitchWindow.Around(positions.Select(static l => (l.Left, l.Top)).ToList());
        var markers = new List<PositionMarker>();
        markers.AddRange(positions.Select(l => PositionMarker.From(l, PositionPitch)));
        PositionMarkers = markers;
        // HasPositionMarkers is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(HasPositionMarkers));

        Open(SeasonPopup.RatingsByRole, $"{picked.Name} · Ratings by role",
            played is null
                ? $"{SeasonLabel} · FM kept no match sheets with him in them"
                : $"{SeasonLabel} · {played.Appearances} apps · {positions.Sum(l => l.Starts)} starts, in the matches FM kept a sheet for");
    }

    /// <summary>A card's player tab picks which player the card shows.</summary>
    [RelayCommand]
    public void SelectSlotPlayer(SlotTab? tab)
    {
        // A null tab is ignored.
        tab?.Card.Select(tab.Index);
    }
}

/// <summary>
/// The season page's popups. One value, not a bool per popup: the page's
/// state is one discriminator, and separate flags could be two of them at once.
/// </summary>
public enum SeasonPopup
{
    /// <summary>
    /// The default value, so a new page has no popup open.
    /// </summary>
    None,
    LeagueTable,
    CupRun,
    Movers,
    WholeSquad,
    Youth,
    RatingsByRole,
}
