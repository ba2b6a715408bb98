/*
 * Holds the squad planner's view state and runs its load. LoadAsync reads the career, squad,
 * stored plan JSON, tactics and players, builds the unique-id lookups, applies the plan and
 * refreshes the computed display, then saves and reads league spreads. EnsureLoadedAsync reloads
 * fully only when the career's data differs from the last loaded career; otherwise it refreshes
 * only shortlists and tactics. Changing Figures or the pass re-renders the plan, and league
 * spreads and ability bars are written onto every slot in Slots.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadPlannerViewModel : PageViewModel
{
    [ObservableProperty] public partial IReadOnlyList<SquadPlannerPlayer> ShortlistPlayers { get; private set; } = [];

    /// <summary>
    /// Phase, PhaseKey, OtherPhase and CopyPhaseText all derive from View, so each change notifies
    /// all four.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhaseKey), nameof(Phase), nameof(OtherPhase), nameof(CopyPhaseText))]
    public partial PitchView View { get; private set; } = PitchView.InPossession;

    /// <summary>
    /// The <see cref="ScoringPhase"/> the current view scores and plans as. Any view other than
    /// out of possession plans as in possession.
    /// </summary>
    public ScoringPhase Phase =>
        View == PitchView.OutOfPossession ? ScoringPhase.OutOfPossession : ScoringPhase.InPossession;

    /// <summary>
    /// A view other than in or out of possession keys as "ALL" while Phase still treats it as in
    /// possession.
    /// </summary>
    public string PhaseKey => View switch
    {
        PitchView.InPossession => "IP",
        PitchView.OutOfPossession => "OOP",
        _ => "ALL",
    };

    /// <summary>
    /// For an "ALL" view Phase is in possession, so this gives out of possession.
    /// </summary>
    public ScoringPhase OtherPhase =>
        Phase == ScoringPhase.InPossession ? ScoringPhase.OutOfPossession : ScoringPhase.InPossession;

    public string CopyPhaseText => $"Copy from {PhaseName(OtherPhase)}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColumnsSummary))]
    public partial SquadStatColumnPair Columns { get; private set; }

    /// <summary>The two numeric columns as the pitch names them, for the header.</summary>
    public string ColumnsSummary => $"{Columns.First.Name}  ·  {Columns.Second.Name}";

    /// <summary>The player table's numeric pair.</summary>
    public SquadStatColumnPair TransferColumns
    {
        // Starts as the full-format ability columns, independent of the Figures that drive
        // Columns.
        get;
        private set;
    } = AbilityColumns(FigureFormat.Full);

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial string? ClubName { get; private set; }

    [ObservableProperty]
    public partial string? SaveName { get; private set; }

    [ObservableProperty]
    public partial bool HasProjection { get; private set; }

    /// <summary>Which pass the user has; projections need it.</summary>
    public IPassGate? Pass { get; set; }

    /// <summary>True when the pass allows projections, or when there is no pass gate.</summary>
    public bool CanProject => Pass?.Has("projection") ?? true;

    /// <summary>Called after the pass may have changed.</summary>
    public void OnPassChanged()
    {
        // Compares against the projection access last displayed, so a pass change that leaves
        // access the same raises nothing and skips re-rendering.
        if (_displayedCanProject == CanProject)
        {
            return;
        }
        OnPropertyChanged(nameof(CanProject));
        RefreshComputedDisplay();
    }

    /// <summary>
    /// Returns true at once when there is no gate or projection is already allowed. Otherwise it
    /// asks the gate, returns false if that fails, and on success re-runs OnPassChanged so the
    /// display reflects the new access.
    /// </summary>
    private async Task<bool> EnsureProjectionAsync()
    {
        if (Pass is not { } gate || CanProject)
        {
            return true;
        }
        if (!await gate.EnsureAsync("projection"))
        {
            return false;
        }
        OnPassChanged();
        return true;
    }

    [ObservableProperty] public partial SquadTransferSpend? TransferSpend { get; private set; }
    [ObservableProperty] public partial SquadPeakChart? PeakChart { get; private set; }
    /// <summary>Whether transfer targets are among the plotted players.</summary>
    [ObservableProperty] public partial bool PeakChartIncludesTargets { get; private set; }

    /// <summary>Chart visibility is a view choice and survives data refreshes.</summary>
    [ObservableProperty] public partial bool IsPeakChartExpanded { get; private set; }

    /// <summary>What the view draws: nothing while the band is collapsed.</summary>
    public IReadOnlyList<SquadPeakRow> ShownPeakRows =>
        IsPeakChartExpanded ? PeakChart!.Rows : [];

    /// <summary>
    /// The top ten in the squad by peak ability.
    /// </summary>
    private void RefreshPeakChart()
    {
        // The chart is only built while visible.
        if (!IsPeakChartExpanded)
        {
            return;
        }
        // Always ranks by the in-possession phase, whatever View is, and keeps ten players.
        var chart = SquadPeakChart.From(Slots, ScoringPhase.InPossession, _saveDate,
            PeakChartIncludesTargets, 10);
        // Keeping the old instance when it draws the same avoids a property change and a redraw.
        if (!chart.DrawsSameAs(PeakChart))
        {
            PeakChart = chart;
        }
    }

    [RelayCommand]
    private void TogglePeakChart() => IsPeakChartExpanded = !IsPeakChartExpanded;

    public event EventHandler<SquadAssignmentRequest>? AssignmentRequested;
    public event EventHandler<SquadPlannerPlayer>? PlayerOpenRequested;
    public event EventHandler<SquadRoleEditRequest>? RoleEditRequested;
    public event EventHandler<SquadLeagueSpread>? LeagueSpreadRequested;
    public event EventHandler<SquadQuicksetRequest>? QuicksetRequested;
    public event EventHandler<ScoringPhase>? CopyPhaseRequested;
    public event EventHandler<SquadTacticImportRequest>? TacticImportRequested;

    /// <summary>
    /// _loaded is also recorded for careers that are not ready, so this can be true without loaded
    /// players.
    /// </summary>
    public bool IsLoadedFor(CareerHandle career) => career.IsSameData(_loaded);

    public async Task EnsureLoadedAsync()
    {
        var career = await careers.EnsureLoadedAsync();
        if (career is null)
        {
            return;
        }
        // Same data keeps the current squad and plan and only refreshes shortlists and tactics.
        if (career.IsSameData(_loaded))
        {
            await RefreshShortlistsAsync(career);
            await RefreshTacticsAsync(career);
        }
        else
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A call made while a load runs returns at once without waiting for it.
        if (IsLoading)
        {
            return;
        }
        IsLoading = true;
        StatusMessage = string.Empty;
        try
        {
            var career = await careers.EnsureLoadedAsync();
            SaveName = career?.SaveLabel ?? string.Empty;
            // Recording the career here means a later EnsureLoadedAsync with the same data
            // refreshes shortlists and tactics rather than retrying this load.
            if (career is null || !career.IsReady)
            {
                _loaded = career;
                SquadPlayers = [];
                ShortlistPlayers = [];
                StatusMessage = career?.Unavailable ?? "No career is selected.";
                return;
            }
            var squad = await gateway.SquadAsync(career.Key);
            ClubName = squad.ClubName;
            _transferBudget = squad.TransferBudgetGbp;
            _saveDate = career.SaveGameDate;
            var state = await pages.SquadPlannerAsync(career.Key);
            _version = state.Version;
            var document = Parse(state.Json);
            // Includes every tactic plan's slots, so targets are gathered from all plans.
            var slots = document.Slots.Concat(document.TacticPlans.SelectMany(plan => plan.Slots)).ToList();
            // Collects entry ids above zero plus excluded ids, without duplicates. For example,
            // entries 5, 0, 5 and exclusion 7 give [5, 7], and null ids are dropped because null >
            // 0 is false.
            var targetIds = slots
                .SelectMany(slot => slot.Entries)
                .Where(entry => entry.UniqueId > 0)
                .Select(entry => entry.UniqueId!.Value)
                .Concat(slots.SelectMany(slot => slot.ExcludedIds))
                .Distinct()
                .ToList();
            await LoadTacticsAsync(career.Key);
            var (savePlayers, shortlistPlayers, targetPlayers) = await ReadPlayersAsync(career.Key, squad, targetIds);
            SquadPlayers = savePlayers;
            // ToDictionary throws if two squad players share a unique id.
            _byUniqueId = savePlayers.ToDictionary(player => player.UniqueId);
            ShortlistPlayers = shortlistPlayers;
            // DistinctBy keeps the first occurrence, so a shortlist player wins over the same id
            // among targets.
            _shortlistByUniqueId = shortlistPlayers
                .Concat(targetPlayers)
                .DistinctBy(player => player.UniqueId)
                .ToDictionary(player => player.UniqueId);
            ApplyPlan(document);
            RefreshComputedDisplay();
            _loaded = career;
            // A stored state with version 0 gets an empty baseline rather than the serialized
            // parsed plan.
            _lastSavedJson = state.Version == 0 ? string.Empty : Serialize(document);
            StatusMessage = savePlayers.Count == 0
                ? "No imported squad rows in this career. Save again in Football Manager so the squad is uploaded, or re-import this save."
                : string.Empty;
            await SaveAsync();
            RaiseTargetsChanged();
            // League spreads load last, and their failure is handled inside LoadLeagueAsync, so it
            // never changes the status.
            await LoadLeagueAsync(career.Key, squad.ClubId);
        }
        catch (GatewayException exception)
        {
            // Only gateway failures are caught, while finally still runs for anything else.
            StatusMessage = $"The squad could not be read: {exception.Message}";
        }
        finally
        {
            // This also runs on the early not-ready return, so IsLoading is always cleared.
            IsLoading = false;
            RaiseChanged();
        }
    }

    /// <summary>League spreads are competition context, not save data; a failed read leaves none.</summary>
    private async Task LoadLeagueAsync(string careerKey, long clubId)
    {
        IReadOnlyDictionary<string, SquadLeagueSpread>? spreads = null;
        try
        {
            var effectiveCa = await gateway.LeagueEffectiveCaAsync(careerKey, clubId);
            // Spreads are built only when the league reports at least one best entry; a gateway
            // failure leaves them null.
            if (effectiveCa is { Best.Count: > 0 })
            {
                spreads = SquadLeagueSpread.FromLeague(effectiveCa);
            }
        }
        catch (GatewayException)
        {
        }
        // Null also clears spreads a previous load left on the slots.
        _leagueSpreads = spreads;
        ShowLeagueSpreads();
    }

    private void ShowLeagueSpreads()
    {
        // Each spread is copied with the current Figures so it renders in the pitch's format. When
        // no spreads exist, every slot gets null.
        var spreads = _leagueSpreads?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value with { Figures = Figures },
            StringComparer.Ordinal);
        foreach (var slot in Slots)
        {
            slot.LeagueSpreads = spreads;
        }
        RefreshCaBars();
    }

    /// <summary>
    /// Bars measure a player against the shown pool, so projected bars need projected peers.
    /// </summary>
    private void RefreshCaBars()
    {
        // When figures hide ability the empty dictionary gives every slot a null bar. Projected
        // bars are used only when projection is both allowed and available.
        var bars = Figures.ShowsAbility
            ? SquadCaBars.For(Slots, ScoringPhase.InPossession, CanProject && HasProjection)
            : new Dictionary<SquadSlot, SquadCaBar>();
        foreach (var slot in Slots)
        {
            slot.CaBar = bars.GetValueOrDefault(slot);
        }
    }

    /// <summary>
    /// How numbers render on the pitch. Assigning a different format re-renders the plan.
    /// </summary>
    public FigureFormat Figures
    {
        get => _figures;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Only these three parts count as a change, and Stars by reference. A new format equal
            // in all three is ignored.
            if (value.IsNonCheat == _figures.IsNonCheat
                && ReferenceEquals(value.Stars, _figures.Stars)
                && value.AbilityShown == _figures.AbilityShown)
            {
                return;
            }
            _figures = value;
            // Columns update before spreads and bars, and the computed display refreshes last,
            // after both.
            Columns = AbilityColumns(value);
            ShowLeagueSpreads();
            RefreshComputedDisplay();
            RaiseChanged();
        }
    }

    /// <summary>Whether anything is masked, for the masking notice and the option's availability.</summary>
    public bool IsNonCheat => Figures.IsNonCheat;
}
