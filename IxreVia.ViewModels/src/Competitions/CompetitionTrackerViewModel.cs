using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Competitions;

/// <summary>
/// The trophy challenge: one challenge applies to a whole career, with its state kept on the
/// server, so the page opens as the manager left it on any device.
/// The manager picks a template, ticks trophies off as they are won, and may add their own
/// competitions.
/// </summary>
public sealed partial class CompetitionTrackerViewModel : PageViewModel
{
    private readonly ICareerGateway _gateway;
    private readonly IPageStateStore _pages;
    private readonly ICareerContext _careers;
    private IReadOnlyList<ImportedCompetition> _all = Array.Empty<ImportedCompetition>();
    private IReadOnlyList<ManagerTrophyDto> _trophies = Array.Empty<ManagerTrophyDto>();
    private CompetitionTrackerStateDto? _state;
    private CareerHandle? _loaded;
    /// <summary>
    /// This is the template shown until a load replaces it with the stored one.
    /// </summary>
    private ChallengeTemplate _selectedTemplate = CompetitionTemplateCatalog.Template("pentagon");

    public CompetitionTrackerViewModel(ICareerGateway gateway, IPageStateStore pages,
        ICareerContext careers)
    {
        _gateway = gateway;
        _pages = pages;
        _careers = careers;
    }

    /// <summary>The catalogue the column menu is built from, in display order.</summary>
    public IReadOnlyList<ChallengeTemplate> Templates => CompetitionTemplateCatalog.Templates;

    /// <summary>The rows of the current challenge, empty for Custom.</summary>
    [ObservableProperty] public partial IReadOnlyList<CompetitionLeg> Legs { get; private set; }
        = Array.Empty<CompetitionLeg>();

    /// <summary>The competitions the manager has added to a Custom board.</summary>
    [ObservableProperty] public partial IReadOnlyList<CompetitionCard> Tracked { get; private set; }
        = Array.Empty<CompetitionCard>();

    /// <summary>The save's competitions not yet on a Custom board, in catalogue order.</summary>
    [ObservableProperty] public partial IReadOnlyList<CompetitionCard> Available { get; private set; }
        = Array.Empty<CompetitionCard>();

    /// <summary>The save being managed, named in the page subtitle, or empty before a load.</summary>
    [ObservableProperty] public partial string SaveName { get; private set; } = string.Empty;

    /// <summary>
    /// This holds load messages and unavailable-career messages. Save failures go to SaveError.
    /// </summary>
    [ObservableProperty] public partial string StatusLine { get; private set; } = string.Empty;

    [ObservableProperty] public partial bool IsBusy { get; private set; }

    /// <summary>
    /// This is true only when the resolved career reports itself ready.
    /// </summary>
    [ObservableProperty] public partial bool IsDatabaseAvailable { get; private set; }

    /// <summary>Set when a save was refused, distinct from a load failing.</summary>
    [ObservableProperty] public partial string? SaveError { get; private set; }

    /// <summary>Whether the add-competition modal is open.</summary>
    [ObservableProperty] public partial bool IsAddOpen { get; set; }

    /// <summary>The competition the add-competition modal names, chosen from a menu rather than
    /// typed, so it only ever offers a competition present in the save.</summary>
    [ObservableProperty] public partial CompetitionCard? CompetitionToAdd { get; set; }

    /// <summary>The blurb for the current challenge.</summary>
    [ObservableProperty] public partial string Blurb { get; private set; } = string.Empty;

    /// <summary>The share of the challenge complete, 0 to 1, sizing the progress bar, which is
    /// shown only for a challenge with a defined finish.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BarPercent))]
    public partial double Progress { get; private set; }

    /// <summary>Whether the challenge has a defined finish, and so a progress bar at all. Custom
    /// has none.</summary>
    [ObservableProperty] public partial bool HasProgressBar { get; private set; }

    /// <summary>Whether the challenge is complete, which turns the bar gold.</summary>
    [ObservableProperty] public partial bool IsChallengeComplete { get; private set; }

    /// <summary>How far along the challenge is, in its own unit; for Custom, how many of the
    /// tracked competitions have been won.</summary>
    [ObservableProperty] public partial string LegCount { get; private set; } = string.Empty;

    /// <summary>That count's label in the quiet size.</summary>
    [ObservableProperty] public partial string LegCountLabel { get; private set; } = string.Empty;

    /// <summary>The count of trophies won, empty for Custom.</summary>
    [ObservableProperty] public partial string TrophyCount { get; private set; } = string.Empty;

    /// <summary>That trophy count's label in the quiet size.</summary>
    [ObservableProperty] public partial string TrophyCountLabel { get; private set; } = string.Empty;

    /// <summary>The trophy-count column renders only for a challenge whose trophy target is not
    /// its leg target.</summary>
    [ObservableProperty] public partial bool HasTrophyCount { get; private set; }

    /// <summary>The whole-number percentage the bar is styled by.</summary>
    public int BarPercent => (int)Math.Round(Progress * 100);

    /// <summary>How many trophy cells the widest leg holds, which is what the labels align to.</summary>
    public int WidestLeg =>
        Legs.Count == 0 ? 1 : Legs.Max(leg => leg.Cards.Count);

    /// <summary>The challenge the current state describes. The page binds this as the source,
    /// so choosing another switches which catalogue the whole page is being asked about.</summary>
    public ChallengeTemplate SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (value == null || _selectedTemplate == value) return;
            // The save is not awaited. SelectTemplateAsync sets the template before its first
            // await, so the getter already returns the new one.
            _ = SelectTemplateAsync(value.Key);
        }
    }

    /// <summary>Whether the challenge is Custom, so the page shows the add column.</summary>
    public bool IsCustom => SelectedTemplate.IsCustom;

    /// <summary>Whether there is anything left to add to a Custom board.</summary>
    public bool HasAvailable => Available.Count > 0;

    /// <summary>Whether a Custom board carries any competitions yet.</summary>
    public bool HasTracked => Tracked.Count > 0;

    /// <summary>True when this page has already been resolved against this career.</summary>
    public bool IsLoadedFor(CareerHandle career) => career.IsSameData(_loaded);

    /// <summary>Resolves the career, and loads when it has changed since the last visit.</summary>
    public async Task EnsureLoadedAsync()
    {
        // Nothing loads when no career resolves, so the board keeps whatever it last showed until
        // a career is available.
        var career = await _careers.EnsureLoadedAsync();
        if (career is not null && !career.IsSameData(_loaded)) await LoadAsync();
    }

    /// <summary>Loads the challenge for the selected save.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Only loads are guarded; a second load while one runs returns at once. Saves do not set
        // IsBusy.
        if (IsBusy) return;
        IsBusy = true;
        SaveError = null;
        try
        {
            var career = await _careers.EnsureLoadedAsync();
            IsDatabaseAvailable = career is { IsReady: true };
            SaveName = career?.SaveLabel ?? string.Empty;
            if (career is null || !IsDatabaseAvailable)
            {
                _all = Array.Empty<ImportedCompetition>();
                _trophies = Array.Empty<ManagerTrophyDto>();
                _state = null;
                // The career is recorded even when it is not ready, so a later visit to the same
                // career does not reload it.
                _loaded = career;
                Rebuild();
                StatusLine = career?.Unavailable ?? "No career is selected.";
                return;
            }
            // All three reads run together. Reading Result after WhenAll does not block, and the
            // first GatewayException among them lands in the catch below.
            var competitions = _gateway.CompetitionsAsync(career.Key);
            var trophies = _gateway.TrophiesAsync(career.Key);
            var state = _pages.CompetitionTrackerAsync(career.Key);
            await Task.WhenAll(competitions, trophies, state);
            _all = competitions.Result;
            _trophies = trophies.Result;
            _state = state.Result;
            _loaded = career;
            _selectedTemplate = CompetitionTemplateCatalog.Template(_state?.TemplateKey);
            StatusLine = string.Empty;
            Rebuild();
        }
        catch (GatewayException ex)
        {
            // _loaded is cleared, so nothing is saved until a load succeeds, and the career is tried
            // again on the next visit.
            _loaded = null;
            _all = Array.Empty<ImportedCompetition>();
            _trophies = Array.Empty<ManagerTrophyDto>();
            _state = null;
            Rebuild();
            StatusLine = ex.IsUnreachable
                ? "The IxreVia server could not be reached."
                : $"Could not load competitions: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves the chosen challenge. Switching away from Custom keeps the manager's
    /// competitions, so switching back brings them back.</summary>
    public async Task SelectTemplateAsync(string key)
    {
        var template = CompetitionTemplateCatalog.Template(key);
        // Picking the current template again saves nothing.
        if (template == _selectedTemplate) return;
        _selectedTemplate = template;
        OnPropertyChanged(nameof(IsCustom));
        Rebuild();
        await SaveAsync(state => state with { TemplateKey = template.Key });
    }

    /// <summary>Opens the add modal, with the first competition offered so Save is live at once.</summary>
    [RelayCommand]
    private void OpenAdd()
    {
        // This is null when nothing is left to add.
        CompetitionToAdd = Available.FirstOrDefault();
        IsAddOpen = true;
    }

    [RelayCommand]
    private void CloseAdd() => IsAddOpen = false;

    /// <summary>Adds the competition the modal names, and dismisses it.</summary>
    [RelayCommand]
    private async Task ConfirmAddAsync()
    {
        var card = CompetitionToAdd;
        // The modal closes before the save finishes, whatever its outcome.
        IsAddOpen = false;
        if (card is not null) await AddAsync(card.Id);
    }

    /// <summary>Adds a competition to the board, refusing one already there.</summary>
    /// <param name="id">The competition's trophy-table id. Its foreign key is uint-width, and
    /// carrying it as an int would fold every id past int.MaxValue into a negative one.</param>
    public async Task AddAsync(uint id)
    {
        // This checks the locally known state. The save itself rebuilds from the state it is
        // applied to, so a re-read list is still respected.
        if (TrackedIds().Contains(id)) return;
        await SaveAsync(state => state with
        {
            TrackedCompetitionIds = [.. Ids(state.TrackedCompetitionIds).Append(id).Distinct().Select(i => (long)i)],
        });
    }

    /// <summary>Removes a dropped card from the board. Reachable only on a Custom board, where
    /// the card carries <see cref="CompetitionCard.DropCommand"/>.</summary>
    [RelayCommand]
    private Task DropAsync(CompetitionCard? card) => card == null ? Task.CompletedTask : DropAsync(card.Id);

    /// <summary>Removes a competition from the board, ignoring one not there.</summary>
    public async Task DropAsync(uint id)
    {
        if (!TrackedIds().Contains(id)) return;
        await SaveAsync(state => state with
        {
            TrackedCompetitionIds = [.. Ids(state.TrackedCompetitionIds).Where(i => i != id).Select(i => (long)i)],
        });
    }

    /// <summary>
    /// Persists the challenge under the state's version. On a conflict the state is re-read and
    /// the change applied once more rather than replaying a stale version into every save that
    /// follows.
    /// </summary>
    private async Task SaveAsync(
        Func<CompetitionTrackerStateDto, CompetitionTrackerStateDto> change)
    {
        // The career is captured once, so a conflict retry saves to the same career the change was
        // started for. Nothing is saved before a load has set it.
        var career = _loaded;
        if (career is null) return;
        SaveError = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Before any state has been read, the change applies to an empty state at version 0.
            var current = _state ?? Empty(_selectedTemplate.Key);
            // The change is reapplied to whatever state is current on each pass. After a conflict
            // it runs against the re-read state, not the one the manager saw.
            var next = change(current);
            try
            {
                _state = await _pages.SaveCompetitionTrackerAsync(
                    career.Key,
                    new SaveCompetitionTrackerStateRequest(
                        next.TemplateKey,
                        next.TrackedCompetitionIds,
                        next.CustomNames,
                        current.Version));
                // The template is taken from what the server returned, not from the request.
                _selectedTemplate = CompetitionTemplateCatalog.Template(_state.TemplateKey);
                Rebuild();
                return;
            }
            catch (GatewayException ex) when (ex.IsConflict && attempt == 0)
            {
                // Re-read and reapply once against the version that won the race.
                try { _state = await _pages.CompetitionTrackerAsync(career.Key); }
                catch (GatewayException reread)
                {
                    SaveError = $"Your trophy challenge was changed elsewhere and could not be re-read: {reread.Message}";
                    return;
                }
            }
            catch (GatewayException ex)
            {
                // A refused or unreachable save says so, in a channel the board does not share.
                SaveError = $"Could not save your trophy challenge: {ex.Message}";
                // This redraws the board from the last state the server accepted, dropping the
                // edit that was refused.
                Rebuild();
                return;
            }
        }
        SaveError = "Your trophy challenge was changed elsewhere twice in a row. Reload the page and try again.";
        Rebuild();
    }

    /// <summary>
    /// Version 0 stands for a state the server has never stored.
    /// </summary>
    private static CompetitionTrackerStateDto Empty(string? templateKey) =>
        new(templateKey, Array.Empty<long>(), null, 0, DateTime.UtcNow);

    /// <summary>
    /// Only ids from 1 to uint.MaxValue survive. Zero, negative or oversized stored values are
    /// dropped rather than wrapped.
    /// </summary>
    private static IEnumerable<uint> Ids(IReadOnlyList<long> ids) =>
        ids.Where(id => id is > 0 and <= uint.MaxValue).Select(id => (uint)id);

    private List<uint> TrackedIds() => Ids(_state?.TrackedCompetitionIds ?? Array.Empty<long>()).Distinct().ToList();

    private void Rebuild()
    {
        Blurb = _selectedTemplate.Blurb;
        if (_selectedTemplate.Legs is { } challenge)
        {
            RebuildChallenge(challenge);
        }
        else
        {
            RebuildCustom();
        }
        OnPropertyChanged(nameof(IsCustom));
        OnPropertyChanged(nameof(HasAvailable));
        OnPropertyChanged(nameof(HasTracked));
        OnPropertyChanged(nameof(WidestLeg));
        RaiseChanged();
    }

    private void RebuildChallenge(IReadOnlyList<ChallengeLeg> legs)
    {
        Tracked = Array.Empty<CompetitionCard>();
        Available = Array.Empty<CompetitionCard>();
        // A leg can end up with fewer cards than names, because names missing from the catalogue
        // are skipped.
        var built = legs.Select(leg => (leg, Cards(leg))).ToList();
        var widest = built.Count == 0 ? 1 : built.Max(entry => entry.Item2.Count);
        // Every leg gets the width of the widest one, so the labels line up. For example, if the
        // widest leg has 3 cards, every leg gets 624.
        Legs = built.Select(entry => new CompetitionLeg(entry.leg, entry.Item2, widest * 208d)).ToList();
        var completeLegs = Legs.Count(leg => leg.IsComplete);
        var trophiesTotal = Legs.Sum(leg => leg.Cards.Count);
        var trophiesWon  = Legs.Sum(leg => leg.Cards.Count(card => card.IsWon));
        // A challenge with no legs never counts as complete.
        IsChallengeComplete = completeLegs == Legs.Count && Legs.Count > 0;
        HasProgressBar = true;
        // For example, 2 of 5 legs complete gives 0.4, which BarPercent shows as 40.
        Progress = Legs.Count == 0 ? 0 : (double)completeLegs / Legs.Count;
        LegCount = completeLegs.ToString(CultureInfo.CurrentCulture);
        LegCountLabel = $"of {Legs.Count} {_selectedTemplate.Unit}";
        // The trophy column is hidden when the trophies equal the legs. For example, 5 legs of one
        // card each hide it, while 5 legs holding 7 cards show it.
        HasTrophyCount = trophiesTotal != Legs.Count;
        TrophyCount = trophiesWon.ToString(CultureInfo.CurrentCulture);
        TrophyCountLabel = $"of {trophiesTotal} trophies";
    }

    /// <summary>Resolves a leg's competitions against the board, in the leg's own order.</summary>
    private IReadOnlyList<CompetitionCard> Cards(ChallengeLeg leg)
    {
        var cards = new List<CompetitionCard>(leg.Competitions.Count);
        foreach (var name in leg.Competitions)
        {
            var catalogue = CompetitionTemplateCatalog.Find(name);
            if (catalogue == null) continue;
            var competition = CompetitionTemplateCatalog.Match(catalogue, _all);
            // A competition absent from the save still gets a card, built from the catalogue entry
            // alone.
            cards.Add(competition == null
                ? new CompetitionCard(catalogue)
                : new CompetitionCard(competition, TrophiesFor(competition.Id), catalogue.Art));
        }
        return cards;
    }

    private void RebuildCustom()
    {
        Legs = Array.Empty<CompetitionLeg>();
        var tracked = TrackedIds();
        // Each Id in _all must be unique, since ToDictionary throws on a duplicate.
        var byId = _all.ToDictionary(c => c.Id);
        var cards = new List<CompetitionCard>();
        foreach (var id in tracked)
        {
            // A tracked id no longer in the save gets no card but stays in the stored state.
            if (!byId.TryGetValue(id, out var c)) continue;
            // Only Custom cards can be dropped.
            cards.Add(new CompetitionCard(c, TrophiesFor(id), null) { CanDrop = true, DropCommand = DropCommand });
        }
        Tracked = cards;
        Available = _all.Where(c => !tracked.Contains(c.Id)).OrderBy(c => c.Ordinal)
                        .Select(c => new CompetitionCard(c, TrophiesFor(c.Id), null)).ToList();
        var won = Tracked.Count(c => c.IsWon);
        IsChallengeComplete = false;
        HasProgressBar = false;
        Progress = 0;
        LegCount = won.ToString(CultureInfo.CurrentCulture);
        LegCountLabel = $"of {Tracked.Count} won";
        HasTrophyCount = false;
        TrophyCount = string.Empty;
        TrophyCountLabel = string.Empty;
    }

    /// <summary>
    /// Newest first. A trophy with no WonOn date sorts after every dated one, with ties broken by
    /// season, latest first.
    /// </summary>
    private IReadOnlyList<ManagerTrophyDto> TrophiesFor(uint competitionId) =>
        _trophies.Where(t => t.CompetitionId == competitionId)
                 .OrderByDescending(t => t.WonOn ?? DateOnly.MinValue)
                 .ThenByDescending(t => t.Season)
                 .ToList();
}
