using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Squad;

/// <summary>A career's squad formation, drawn on its pitch.</summary>
public sealed partial class SquadPlannerViewModel : PageViewModel
{
    /// <summary>Says what dragging a tactic replaces.</summary>
    public const string ImportTacticConfirmMessage = "Every panel takes its player's position, role and place on the pitch from this tactic, in possession and out of possession. The players you have picked into rows are kept, each on the panel nearest his old one, though the suggested Now starters are worked out again. This cannot be undone.";

    /// <summary>The title of the confirmation ahead of clearing every player.</summary>
    public const string ClearSelectionsTitle = "Clear every player?";

    /// <summary>The title of the confirmation ahead of a fresh first team.</summary>
    public const string AutoPickTitle = "Auto pick the first team?";

    /// <summary>The phase whose values are read.</summary>
    private const ScoringPhase DisplayPhase = ScoringPhase.InPossession;

    private readonly ICareerGateway gateway;
    private readonly IPageStateStore pages;
    private readonly ICareerContext careers;

    private readonly SemaphoreSlim _saveGate;
    private CareerHandle? _loaded;
    private long _version;
    private string _lastSavedJson;
    private HashSet<long> _knownPlayers;
    private Dictionary<long, SquadPlannerPlayer> _byUniqueId;
    private Dictionary<long, SquadPlannerPlayer> _shortlistByUniqueId;
    private long? _transferBudget;
    private DateOnly? _saveDate;

    /// <summary>Every tactic's layout. Switching between them only moves the pitch, so no work and no save.</summary>
    private readonly Dictionary<int, SquadPlannerTacticPlanState> _tacticPlans;

    /// <summary>Every tactic's seventeen panels, in panel order.</summary>
    private Dictionary<int, IReadOnlyList<SquadTacticPanel>> _tacticPanels;

    private bool _refreshingTactics;
    private bool _refreshingShortlists;
    private IReadOnlyDictionary<string, SquadLeagueSpread>? _leagueSpreads;
    private FigureFormat _figures;
    private readonly List<SignedTarget> _signedTargets;
    private readonly HashSet<string> _unprofiled;
    private bool? _displayedCanProject;

    public SquadPlannerViewModel(ICareerGateway gateway, IPageStateStore pages, ICareerContext careers)
    {
        this.gateway = gateway;
        this.pages = pages;
        this.careers = careers;
        // One holder at a time.
        _saveGate = new SemaphoreSlim(1, 1);
        _lastSavedJson = string.Empty;
        _knownPlayers = [];
        _byUniqueId = [];
        _shortlistByUniqueId = [];
        _tacticPlans = [];
        _tacticPanels = [];
        Slots = FormationTemplate.Select((t, i) => BuildSlot(t.Item1, t.Item2, t.Item3, t.Item4, i)).ToList();
        SquadPlayers = [];
        Shortlist = [];
        Columns = AbilityColumns(FigureFormat.Full);
        TransferColumns = SquadStatColumns.TransferDefault;
        Countdown = string.Empty;
        Window = string.Empty;
        DataDate = string.Empty;
        Spend = SquadTransferSpend.None;
        PeakChart = SquadPeakChart.Empty;
        _figures = FigureFormat.Full;
        _signedTargets = [];
        // Ordinal, so matching is exact and case-sensitive.
        _unprofiled = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>The career this planner last loaded, so a saved plan can't be restored into another.</summary>
    public string? LoadedCareerKey => _loaded?.Key;

    /// <summary>The date the loaded data was saved, taken from the player aggregate's stored file rather than from re-reading anything.</summary>
    public DateOnly? SaveDate => _saveDate;

    // -- Tactics ---------------------------------------------------------------------

    /// <summary>The career's saved tactics, one tab each.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTacticDriven), nameof(IsManualLayout))]
    public partial IReadOnlyList<SquadTacticTab> Tactics { get; private set; } = [];

    /// <summary>The tactic shown, <c>null</c> for the manual layout.</summary>
    [ObservableProperty]
    public partial int? ActiveTacticIndex { get; private set; }

    // -- Selecting a tactic ----------------------------------------------------------

    /// <summary>True once a career's tactics have loaded.</summary>
    public bool IsTacticDriven => Tactics.Count > 0;

    /// <summary>True before any tactic has loaded, on a tab with none, and if the read failed.</summary>
    public bool IsManualLayout => !IsTacticDriven;

    /// <summary>A personal tactic's name, searched for kept plans of absent tactics as well.</summary>
    private string TacticName(int index) =>
        Tactics.FirstOrDefault(t => t.Index == index)?.Name
        ?? _tacticPlans.GetValueOrDefault(index)?.Name
        ?? string.Empty;

    /// <summary>Reads the saved tactics and their panels.</summary>
    private async Task LoadTacticsAsync(string careerKey)
    {
        var (tabs, panels) = await ReadTacticsAsync(careerKey);
        Tactics = tabs;
        _tacticPanels = panels;
    }

    /// <summary>Reads the saved tactics and their panels without writing anything, so a re-read can be compared to what is drawn.</summary>
    private async Task<(List<SquadTacticTab> Tabs, Dictionary<int, IReadOnlyList<SquadTacticPanel>> Panels)> ReadTacticsAsync(string careerKey)
    {
        var panels = new Dictionary<int, IReadOnlyList<SquadTacticPanel>>();
        var tabs = new List<SquadTacticTab>();
        try
        {
            foreach (var tactic in await gateway.SavedTacticsAsync(careerKey))
            {
                // A repeated tactic index keeps its first entry.
                if (panels.ContainsKey(tactic.Index)) continue;
                var slots = await gateway.SavedTacticSlotsAsync(careerKey, tactic.Index);
                // A tactic whose slots can't be built into panels gets no tab at all.
                if (SquadTacticImport.Build(slots) is not { } built) continue;
                panels[tactic.Index] = built;
                // An unnamed tactic is titled from its zero-based index, so index 0 shows as
                // "Tactic 1".
                tabs.Add(new SquadTacticTab
                {
                    Index = tactic.Index,
                    Name = string.IsNullOrWhiteSpace(tactic.Name) ? $"Tactic {tactic.Index + 1}" : tactic.Name,
                });
            }
        }
        catch (GatewayException)
        {
            // The manual layout still works.
            panels.Clear();
            // Anything read before the failure is dropped too, so a failure yields no tabs and the
            // page falls back to the manual layout.
            tabs.Clear();
        }
        return (tabs, panels);
    }

    /// <summary>
    /// Re-reads the career's saved tactics and, where they changed, puts them on the tabs and their
    /// panels over the slots.
    /// </summary>
    private async Task RefreshTacticsAsync(CareerHandle career)
    {
        // The flag stops a second refresh from starting while one is awaiting; finally clears it
        // even when the read or save throws.
        if (IsLoading || _refreshingTactics || !career.IsReady) return;
        _refreshingTactics = true;
        try
        {
            var (tabs, panels) = await ReadTacticsAsync(career.Key);
            // The read awaited the gateway, so a load may have started or other data been loaded
            // meanwhile; the result is dropped instead of being drawn over them.
            if (IsLoading || !career.IsSameData(_loaded)) return;
            // Tabs compare by index and name in order, and panels per tactic in sequence; when
            // nothing differs, the pitch is left alone and nothing is saved.
            if (tabs.Select(t => (t.Index, t.Name)).SequenceEqual(Tactics.Select(t => (t.Index, t.Name)))
                && panels.Count == _tacticPanels.Count
                && panels.All(p => _tacticPanels.TryGetValue(p.Key, out var q) && p.Value.SequenceEqual(q)))
            {
                return;
            }
            ShareTwinProfiles();
            if (ActiveTacticIndex is int outgoing)
            {
                // The outgoing plan is taken before the tabs and panels are replaced and before
                // ShowPlan rewrites the slots, so what was on the pitch is kept.
                _tacticPlans[outgoing] = new SquadPlannerTacticPlanState
                {
                    TacticIndex = outgoing,
                    Name = TacticName(outgoing),
                    Slots = ToSlotStates(),
                };
            }
            Tactics = tabs;
            _tacticPanels = panels;
            if (Tactics.Count > 0)
            {
                // The active tactic stays when it survived the re-read, otherwise the first tab
                // takes over; with no tabs the index and pitch are left as they were.
                var manual = ActiveTacticIndex is null ? ToSlotStates() : null;
                ActiveTacticIndex = Tactics.Any(t => t.Index == ActiveTacticIndex) ? ActiveTacticIndex : Tactics[0].Index;
                ShowPlan(_tacticPlans.TryGetValue(ActiveTacticIndex!.Value, out var p) ? p.Slots : manual ?? []);
            }
            RefreshComputedDisplay();
            RaiseChanged();
            await SaveAsync();
            RaiseTargetsChanged();
        }
        finally { _refreshingTactics = false; }
    }

    /// <summary>
    /// Restores a saved document's plans and lays the pitch out in its active tactic, or in the first
    /// loaded one where that tactic is gone.
    /// </summary>
    private void ApplyPlan(SquadPlannerDocument document)
    {
        // Plans from a previously applied document don't survive; a repeated tactic index in the
        // document keeps its last plan.
        _tacticPlans.Clear();
        foreach (var plan in document.TacticPlans) _tacticPlans[plan.TacticIndex] = plan;
        ApplyShared(document);
        // With no tabs loaded, the document's own active index is kept so it is saved back
        // unchanged.
        var tab = Tactics.FirstOrDefault(t => t.Index == document.ActiveTacticIndex) ?? Tactics.FirstOrDefault();
        ActiveTacticIndex = tab?.Index ?? document.ActiveTacticIndex;
        // With no career loaded there are no tactics, so there is nothing to separate the plans
        // into and they take the whole layout.
        var arrangement = tab is null ? document.Slots
            : _tacticPlans.TryGetValue(tab.Index, out var active) ? active.Slots
            : _tacticPlans.Count == 0 ? document.Slots
            : [];
        // A loaded tactic without a kept plan starts empty, unless the document has no per-tactic
        // plans, in which case its single layout is used.
        ShowPlan(arrangement);
    }

    /// <summary>Puts a tactic's players and, where it is loaded, its layout on the pitch.</summary>
    private void ShowPlan(List<SquadPlannerSlotState> slots)
    {
        ApplySlots(slots);
        // Without loaded panels for the active tactic, the slots keep the layout ApplySlots gave
        // them.
        if (ActiveTacticIndex is { } id && _tacticPanels.TryGetValue(id, out var panels)) LayOutTactic(panels);
        // Players go on after the layout, so they land on slots already carrying the tactic's
        // positions and roles.
        AssignSlotPlayers(slots);
        foreach (var t in Tactics) t.IsSelected = t.Index == ActiveTacticIndex;
    }

    /// <summary>
    /// Lays the pitch out as the tactic's panels.
    ///
    /// Where every slot is already bound to a panel of its own, each keeps it; otherwise
    /// <see cref="NearestPanels"/> pairs them. A slot takes its panel's label, positions and roles,
    /// and its place on the pitch unless it was bound already and its positions are unchanged.
    /// </summary>
    private void LayOutTactic(IReadOnlyList<SquadTacticPanel> panels)
    {
        // Takes the existing pairing only when no slot points outside the panel list and every
        // panel has at least one slot bound to it; anything else, including an unbound slot, falls
        // back to NearestPanels.
        var matched = Slots.All(s => s.TacticSlot is int bound && bound >= 0 && bound < panels.Count)
            && Slots.Select(s => s.TacticSlot).Distinct().Count() == panels.Count;
        var pairing = matched
            ? Slots.Select(s => (slot: s, panel: panels[s.TacticSlot!.Value], index: s.TacticSlot!.Value)).ToList()
            : NearestPanels(panels);
        foreach (var (slot, panel, index) in pairing)
        {
            // A slot keeps its own place on the pitch only when it stayed on its panel and both
            // phases' position types are unchanged; any other slot is moved to the panel's
            // coordinates and loses its combined geometry.
            var instructional = matched
                && slot.InPossessionPositionTypeName == panel.InPossession.PositionTypeName
                && slot.OutOfPossessionPositionTypeName == panel.OutOfPossession.PositionTypeName;
            // Recording the panel index lets the next layout of this tactic take the matched path
            // and keep hand-placed slots.
            slot.TacticSlot = index;
            slot.Label = panel.Label;
            foreach (var (side, wanted) in new[] { (ScoringPhase.InPossession, panel.InPossession), (ScoringPhase.OutOfPossession, panel.OutOfPossession) })
            {
                slot.SetPosition(side, wanted.PositionTypeName);
                slot.SetRole(side, wanted.RoleId);
                if (!instructional) slot.SetGeometry(side, wanted.Left, wanted.Top);
            }
            if (!instructional) slot.SetCombinedGeometry(null);
            slot.ShowView(View);
        }
    }

    [RelayCommand]
    private Task SelectTactic(SquadTacticTab tab) => tab is null ? Task.CompletedTask : SelectTacticAsync(tab.Index);

    /// <summary>
    /// Lays the pitch out in the given tactic, keeping the outgoing tactic's plan.
    ///
    /// It settles exactly as a click on the tactic's tab does.
    /// </summary>
    public async Task SelectTacticAsync(int index)
    {
        // Loading, re-selecting the shown tactic or naming one without panels does nothing, so no
        // plan is overwritten and nothing is saved.
        if (IsLoading || index == ActiveTacticIndex || !_tacticPanels.ContainsKey(index)) return;
        ShareTwinProfiles();
        if (ActiveTacticIndex is { } outgoing)
        {
            // What the squad is assigned, at the moment of leaving, so it's there waiting on the way back.
            _tacticPlans[outgoing] = new SquadPlannerTacticPlanState
            {
                TacticIndex = outgoing,
                Name = TacticName(outgoing),
                Slots = ToSlotStates(),
            };
        }
        ActiveTacticIndex = index;
        // A tactic visited for the first time starts with an empty plan.
        ShowPlan(_tacticPlans.TryGetValue(index, out var plan) ? plan.Slots : []);
        StatusMessage = string.Empty;
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    public IReadOnlyList<SquadSlot> Slots { get; }

    [ObservableProperty]
    public partial IReadOnlyList<SquadPlannerPlayer> SquadPlayers { get; private set; }

    /// <summary>The shortlist, set under this name: <see cref="ShortlistPlayers"/>.</summary>
    private IReadOnlyList<SquadPlannerPlayer> Shortlist
    {
        get => ShortlistPlayers;
        set => ShortlistPlayers = value;
    }

    /// <summary>The board's spend, set under this name: <see cref="TransferSpend"/>.</summary>
    private SquadTransferSpend Spend
    {
        get => TransferSpend ?? SquadTransferSpend.None;
        set => TransferSpend = value;
    }

    /// <summary>The time left in the transfer window, as the page shows it.</summary>
    [ObservableProperty]
    public partial string Countdown { get; private set; }

    /// <summary>The transfer window the plan is for, as the page shows it.</summary>
    [ObservableProperty]
    public partial string Window { get; private set; }

    /// <summary>The date of the data shown, as the page shows it.</summary>
    [ObservableProperty]
    public partial string DataDate { get; private set; }

    /// <summary>A player's effective CA at a position in one reading, or null without a reading.</summary>
    private static int? ScoreFor(SquadPerspectiveScoresDto? reading, SquadPositionOption position) =>
        reading is null ? null : SquadScoring.EffectiveCa(reading, position);

    /// <summary>How far a slot's point sits from a tactic panel's point for the same phase.</summary>
    private static double Distance((double Left, double Top) at, SquadTacticPhase phase) =>
        Math.Sqrt((at.Left - phase.Left) * (at.Left - phase.Left) + (at.Top - phase.Top) * (at.Top - phase.Top));

    /// <summary>Whether a kept tactic plan counts beside the screen's own: every plan but the one on show.</summary>
    private bool Overlays(SquadPlannerTacticPlanState plan) => plan.TacticIndex != ActiveTacticIndex;

    /// <summary>The name of a player a kept tactic plan holds, where the planner has read him.</summary>
    private string? TacticCellPlayerName(SquadPlannerSlotState cell, long uniqueId) =>
        (_byUniqueId.GetValueOrDefault(uniqueId) ?? _shortlistByUniqueId.GetValueOrDefault(uniqueId))?.Name;

    /// <summary>A target the planner has read but no row names: his name and positions.</summary>
    private string PositionLabel(long uniqueId) =>
        _shortlistByUniqueId.GetValueOrDefault(uniqueId) is { } player
            ? $"{player.Name} ({player.Row.PositionSummary})"
            : null!;

    /// <summary>
    /// Puts a player on a target row of his slot: off the slot's monitoring lists and off any other
    /// target row of the slot. The row's previous player goes back to monitoring for the row's tier.
    /// </summary>
    public async Task MoveToTargetAsync(SquadSlotEntry row, long uniqueId)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (SlotFor(row) is not { } slot || row.Player?.UniqueId == uniqueId)
        {
            return;
        }
        var tier = row.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now;
        var left = slot.TargetEntries.FirstOrDefault(e => e != row && e.Player?.UniqueId == uniqueId);
        var player = left?.Player
            ?? slot.NowMonitoring.Concat(slot.YouthMonitoring).FirstOrDefault(p => p.UniqueId == uniqueId)
            ?? Find(uniqueId, isTransfer: true);
        if (player is null)
        {
            return;
        }
        StopMonitoring(slot, uniqueId);
        if (row.Player is { } previous)
        {
            slot.MonitoringFor(tier).Add(previous);
        }
        row.Player = player;
        row.IsManual = true;
        row.IsFutureSeason = false;
        row.IsProspect = false;
        row.IsRetraining = false;
        if (left is not null)
        {
            left.Player = null;
            CompactTargetRows(slot, left.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }
}
