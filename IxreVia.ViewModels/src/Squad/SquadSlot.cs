using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// One movable slot on the squad planner pitch. The now entries are the
/// players who would start today, the next entries are the expected
/// successors who make the slot future-covered, and the target entries
/// are the head's purchase targets.
/// </summary>
public sealed partial class SquadSlot : ObservableObject
{
    /// <summary>How many entries one band shows before it summarises.</summary>
    public const int EntriesPerBand = 2;

    // One pair of co-ordinates per view the slot can be shown in, so a
    // drag is remembered separately in each. Stored in normalised x/y
    // (both 0 to 1). Left and Top below are whichever pair is on screen.
    private (double X, double Y) _inPossessionAt;
    private (double X, double Y) _outOfPossessionAt;

    // The both-situations view has a position of its own. Until one is
    // recorded it sits in the middle of the other two.
    private (double X, double Y)? _combinedAt;
    /// <summary>
    /// The view whose pair Left and Top currently mirror.
    /// </summary>
    private PitchView _shownView;

    public required string SlotKey { get; init; }

    /// <summary>The formation's own number for this slot, or null for a
    /// slot of the user's own.</summary>
    public int? TacticSlot { get; set; }

    /// <summary>
    /// Changing the label also raises DisplayLabel.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayLabel))] private string label = string.Empty;
    [ObservableProperty] private double left;
    [ObservableProperty] private double top;

    public required IReadOnlyList<SquadSlotEntry> NowEntries { get; init; }
    public required IReadOnlyList<SquadSlotEntry> NextEntries { get; init; }

    /// <summary>
    /// Observable, unlike the now and next lists, because AddTargetRow appends to it at run time.
    /// </summary>
    public required ObservableCollection<SquadSlotEntry> TransferEntries { get; init; }
    public ObservableCollection<SquadSlotEntry> YouthTargetEntries { get; init; } = [];

    public ObservableCollection<SquadPlannerPlayer> NowMonitoring { get; } = [];
    public ObservableCollection<SquadPlannerPlayer> YouthMonitoring { get; } = [];

    public IEnumerable<SquadSlotEntry> AllEntries =>
        NowEntries.Concat(NextEntries).Concat(TransferEntries).Concat(YouthTargetEntries);

    public IEnumerable<SquadSlotEntry> TargetEntries => TransferEntries.Concat(YouthTargetEntries);

    /// <summary>
    /// Every tier other than Youth uses the transfer list.
    /// </summary>
    public ObservableCollection<SquadSlotEntry> TargetsFor(ProfileTier tier) =>
        tier == ProfileTier.Youth ? YouthTargetEntries : TransferEntries;

    public ObservableCollection<SquadPlannerPlayer> MonitoringFor(ProfileTier tier) =>
        tier == ProfileTier.Youth ? YouthMonitoring : NowMonitoring;

    /// <summary>
    /// Only the lists of the given tier are checked, and target rows with no player are skipped.
    /// </summary>
    public bool IsFollowing(long uniqueId, ProfileTier tier) =>
        TargetsFor(tier).Any(e => e.Player is not null && e.Player.UniqueId == uniqueId)
        || MonitoringFor(tier).Any(p => p.UniqueId == uniqueId);

    public SquadSlotEntry AddTargetRow(ProfileTier tier)
    {
        var targets = TargetsFor(tier);
        // Index is taken before the Add, so it is the new row's zero-based place in its list.
        // Youth rows are flagged as transfers too, with IsYouthTarget telling them apart.
        var entry = new SquadSlotEntry
        {
            SlotKey = SlotKey,
            IsFuture = false,
            IsTransfer = true,
            IsYouthTarget = tier == ProfileTier.Youth,
            Index = targets.Count,
            IsManual = true,
        };
        targets.Add(entry);
        return entry;
    }

    /// <summary>
    /// A profile with an empty name falls back to the in-possession role label in BaseProfileName.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProfileName))] private SlotProfile profile = new();

    /// <summary>The profile's name without its number.</summary>
    public string BaseProfileName =>
        Profile.Name is { Length: > 0 } name ? name : RoleLabelFor(ScoringPhase.InPossession);

    /// <summary>
    /// What the slot shows: "GK", "DL", and where one profile is on the
    /// pitch twice over "AM (R) (2)", so the two shapes stay tellable
    /// apart. Lone profiles carry no number, which is what they always
    /// looked like.
    /// </summary>
    public string ProfileName => ProfileNumber > 0
        ? string.Create(CultureInfo.CurrentCulture, $"{BaseProfileName} ({ProfileNumber})")
        : BaseProfileName;

    /// <summary>
    /// Zero means the profile is on the pitch only once, and the number is then left out of
    /// ProfileName.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProfileName))]
    private int profileNumber;

    /// <summary>What shows instead: "DL (2)", so the two shapes stay
    /// tellable apart on the pitch. Lone slots carry no number, which is
    /// what they always looked like.</summary>
    public string DisplayLabel =>
        LabelNumber > 0 ? $"{Label} ({LabelNumber})" : Label;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private int labelNumber;

    /// <summary>Position, then profile, then the count: "DL · WB (S) (3)".
    /// Two positions can share a profile, so the position comes first; the
    /// count is last so the mouse popup's four-line cap still shows it,
    /// and it is zero, and left out, when the shape is on the pitch once.</summary>
    public string PickLabel => PickNumber > 0
        ? $"{Label} · {BaseProfileName} ({PickNumber})"
        : Label + " · " + BaseProfileName;

    /// <summary>
    /// Zero means the shape is on the pitch once, and PickLabel then drops the count.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PickLabel))]
    private int pickNumber;

    /// <summary>Non-null once the player has played this slot's position.
    /// The planner measures coverage only, never details.</summary>
    [ObservableProperty]
    private int? nowMatches;

    /// <summary>Matches in the target's green zone (primary position ten
    /// or better, or versatile), for a transfer target. Null for the
    /// player's own players, so the pitch knows where to show the count.</summary>
    [ObservableProperty]
    private int? youthMatches;

    /// <summary>
    /// The summaries are computed from the entry collections and raise nothing when those change,
    /// so this has to be called after rows or their players are edited.
    /// </summary>
    public void RefreshSummaries()
    {
        OnPropertyChanged(nameof(TargetSummary));
        OnPropertyChanged(nameof(TargetsText));
        OnPropertyChanged(nameof(HasTargets));
        OnPropertyChanged(nameof(YouthText));
        OnPropertyChanged(nameof(HasYouth));
        OnPropertyChanged(nameof(ProfileName));
    }

    IReadOnlyList<SquadPlannerPlayer> NowTargets =>
        TransferEntries.Select(e => e.Player).OfType<SquadPlannerPlayer>().ToList();

    IReadOnlyList<SquadPlannerPlayer> Pipeline =>
        NextEntries.Concat(YouthTargetEntries)
            .Select(e => e.Player).OfType<SquadPlannerPlayer>()
            .DistinctBy(p => p.UniqueId).ToList();

    /// <summary>
    /// DistinctBy makes a player who is both a transfer and a youth target count once. The list is
    /// rebuilt on every read, so TargetsText and HasTargets each build their own.
    /// </summary>
    IReadOnlyList<SquadPlannerPlayer> AllTargets =>
        TransferEntries.Concat(YouthTargetEntries)
            .Select(e => e.Player).OfType<SquadPlannerPlayer>()
            .DistinctBy(p => p.UniqueId).ToList();

    public string TargetsText => Count(AllTargets);
    public bool HasTargets => AllTargets.Count > 0;

    IReadOnlyList<SquadPlannerPlayer> YouthRows =>
        NextEntries.Select(e => e.Player).OfType<SquadPlannerPlayer>()
            .DistinctBy(p => p.UniqueId).ToList();
    public string YouthText => Count(YouthRows);
    public bool HasYouth => YouthRows.Count > 0;

    /// <summary>
    /// No players gives a dash, one gives that player's short name, and more give the count, e.g.
    /// "3".
    /// </summary>
    static string Count(IReadOnlyList<SquadPlannerPlayer> players) => players.Count switch
    {
        0 => "–",
        1 => players[0].ShortName,
        var n => n.ToString(CultureInfo.CurrentCulture),
    };

    /// <summary>Compact summary shown on the slot card, e.g. "2 now · 1 youth".</summary>
    public string TargetSummary =>
        $"{TransferEntries.Count(e => e.Player is not null)} now · "
        + $"{YouthTargetEntries.Count(e => e.Player is not null)} youth";

    /// <summary>True when every now row holds a player.</summary>
    public bool IsNowCovered => NowEntries.All(e => e.Player is not null);

    /// <summary>The position role name for one phase, e.g. "DL" for the
    /// full-back's in-possession view. This is the slot's own position,
    /// chosen in Reorganise; the formation's role only feeds the fit.</summary>
    public string RoleLabelFor(ScoringPhase phase) =>
        RoleFor(phase)?.DisplayName ?? PositionFor(phase).DisplayName;

    /// <summary>The role line the pitch card shows, e.g. "AM(C) · Support".</summary>
    public string RoleTitleFor(ScoringPhase phase)
    {
        var role = RoleFor(phase);
        // With no role for the phase, the card shows the position name alone.
        return role is null ? PositionFor(phase).DisplayName : PositionFor(phase).DisplayName + " · " + role.DisplayName;
    }

    [ObservableProperty]
    public partial IReadOnlyList<SquadRoleOption> RoleOptionsInPossession { get; private set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<SquadRoleOption> RoleOptionsOutOfPossession { get; private set; } = [];

    /// <summary>The slot's role when the team has the ball, e.g. "DL", or
    /// "AM (W)" for a winger. Choosing a different one of these is what
    /// gives an existing slot the other half of a different profile.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProfileName))]
    public partial SquadRoleOption? SelectedInPossessionRole { get; private set; }

    /// <summary>The slot's role when the opposition has the ball, e.g.
    /// "DC", or "AM (C)" for a central midfielder, who fills differently
    /// when the team has given the ball away.</summary>
    [ObservableProperty]
    public partial SquadRoleOption? SelectedOutOfPossessionRole { get; private set; }

    // The slot's position, one per view, for the same reason the geometry
    // above is held per view: a full-back is a converted back on the ball
    // and a winger or a central midfielder off it. Together they are the
    // slot's profile, the shape that sets its blend and its role,
    // alerting against a head's target by relatedness rather than by a
    // fixed family map.
    SquadPositionOption _inPossession = SquadPositions.All[0];
    /// <summary>
    /// Both phases start on the first listed position until SetPosition is called.
    /// </summary>
    SquadPositionOption _outOfPossession = SquadPositions.All[0];

    /// <summary>The position's database name, which is what gets persisted.</summary>
    public string InPossessionPositionTypeName =>
        _inPossession.PositionTypeName;

    /// <summary>The position's database name, which is what gets persisted.</summary>
    public string OutOfPossessionPositionTypeName =>
        _outOfPossession.PositionTypeName;

    public SquadPositionOption PositionFor(ScoringPhase phase) =>
        phase == ScoringPhase.InPossession ? _inPossession : _outOfPossession;

    /// <summary>
    /// Keyed by a position's Key. While this is null, LeagueSpreadFor returns null for every phase.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyDictionary<string, SquadLeagueSpread>? leagueSpreads;

    [ObservableProperty]
    private SquadCaBar? caBar;

    /// <summary>The league status bar for this slot's position, or null if
    /// the scan ran before the master positions ref loaded.</summary>
    public SquadLeagueSpread? LeagueSpreadFor(ScoringPhase phase) =>
        LeagueSpreads is { } spreads && spreads.TryGetValue(PositionFor(phase).Key, out var spread)
            ? spread : null;

    /// <summary>The league status bar for one of the positions the slot is fitted at, by its key.</summary>
    public SquadLeagueSpread? LeagueSpreadFor(ScoringPhase phase, string positionKey) =>
        LeagueSpreads is { } spreads && spreads.TryGetValue(positionKey, out var spread) ? spread : null;

    /// <summary>The slot's role for one phase, or null when the phase has
    /// no role choices (the ball car, and a position whose database
    /// feed carried no roles for that phase).</summary>
    public SquadRoleOption? RoleFor(ScoringPhase phase) =>
        phase == ScoringPhase.InPossession ? SelectedInPossessionRole : SelectedOutOfPossessionRole;

    /// <summary>The choices the slot's editor offers for one phase: the
    /// position's roles, best fit first (possibly empty).</summary>
    public IReadOnlyList<SquadRoleOption> RoleOptionsFor(ScoringPhase phase) =>
        phase == ScoringPhase.InPossession ? RoleOptionsInPossession : RoleOptionsOutOfPossession;

    /// <summary>Pick the position for one phase of the today-XI slot. The
    /// role choices follow: the slot moves to the position's first role,
    /// and when the position has nothing of that phase the choices are
    /// empty and the slot matches only by area.</summary>
    public void SetPosition(ScoringPhase phase, string? positionTypeName)
    {
        // The position is stored before its role choices are replaced, and the choices are
        // replaced before one is selected, so the selection always comes from the new position. If
        // the position has no roles for this phase, the selected role is null.
        var position = SquadPositions.Resolve(positionTypeName);
        var options = SquadPositions.RolesFor(position, phase);
        if (phase == ScoringPhase.InPossession)
        {
            _inPossession = position;
            OnPropertyChanged(nameof(InPossessionPositionTypeName));
            RoleOptionsInPossession = options;
            SelectedInPossessionRole = options.FirstOrDefault();
        }
        else
        {
            _outOfPossession = position;
            OnPropertyChanged(nameof(OutOfPossessionPositionTypeName));
            RoleOptionsOutOfPossession = options;
            SelectedOutOfPossessionRole = options.FirstOrDefault();
        }
    }

    // The two geometries, and the one the pitch is showing. Left and Top
    // are always the shown view's pair, so the card positions with no
    // awareness of the view at all.

    /// <summary>One phase's recorded position.</summary>
    public (double Left, double Top) GeometryFor(ScoringPhase phase) =>
        phase == ScoringPhase.InPossession ? _inPossessionAt : _outOfPossessionAt;

    /// <summary>
    /// Until a combined position is recorded, the combined view is the midpoint of the two phases:
    /// in possession (0.2, 0.4) and out of possession (0.4, 0.8) give (0.3, 0.6).
    /// </summary>
    public (double Left, double Top) GeometryFor(PitchView view) => view switch
    {
        PitchView.InPossession => _inPossessionAt,
        PitchView.OutOfPossession => _outOfPossessionAt,
        _ => _combinedAt ?? ((_inPossessionAt.X + _outOfPossessionAt.X) / 2,
                             (_inPossessionAt.Y + _outOfPossessionAt.Y) / 2)
    };

    /// <summary>
    /// Null means the combined view is still derived from the two phase positions.
    /// </summary>
    public (double Left, double Top)? CombinedGeometry => _combinedAt;

    public void SetCombinedGeometry((double X, double Y)? at)
    {
        _combinedAt = at;
        // The card only moves if the combined view is on screen. Passing null drops the recorded
        // position, so the combined view goes back to following the midpoint.
        if (_shownView == PitchView.Combined)
        {
            (Left, Top) = GeometryFor(PitchView.Combined);
        }
    }

    public void SetGeometry(ScoringPhase phase, double left, double top)
    {
        if (phase == ScoringPhase.InPossession)
            _inPossessionAt = (left, top);
        else
            _outOfPossessionAt = (left, top);

        // Besides the view being shown, the combined view also has to move when it has no recorded
        // position of its own, because it is then the midpoint of the two phases and changing
        // either one shifts it.
        if (ViewOf(phase) == _shownView || (_shownView == PitchView.Combined && _combinedAt is null))
            (Left, Top) = GeometryFor(_shownView);
    }

    static PitchView ViewOf(ScoringPhase phase) =>
        phase == ScoringPhase.InPossession ? PitchView.InPossession : PitchView.OutOfPossession;

    /// <summary>Show one phase's column, the split view's per-phase cards.</summary>
    public void ShowPhase(ScoringPhase phase) => ShowView(ViewOf(phase));

    /// <summary>Bring one view's recorded position onto the card without
    /// saving anything, the toggle making room for the other grid.</summary>
    public void ShowView(PitchView view)
    {
        // The view is stored before Left and Top are set, because SetGeometry and CommitGeometry
        // both read it to decide which pair the card is mirroring.
        _shownView = view;
        (Left, Top) = GeometryFor(view);
    }

    /// <summary>The card's position as it stands is this view's. Called
    /// after a drag, which saves its column on drop on its own.</summary>
    public void CommitGeometry()
    {
        switch (_shownView)
        {
            case PitchView.InPossession: _inPossessionAt = (Left, Top); break;
            case PitchView.OutOfPossession: _outOfPossessionAt = (Left, Top); break;
            // Anything other than the two phase views is the combined view. Committing there
            // records a position of its own, after which it stops following the midpoint.
            default: _combinedAt = (Left, Top); break;
        }
    }

    /// <summary>Set a phase's role from one of the phase's choices by its
    /// stable id, falling back to the first choice. An unknown id, or a id
    /// the position no longer has, lands on the first choice rather than
    /// leaving a stale id in the save.</summary>
    public void SetRole(ScoringPhase phase, string? roleId)
    {
        // The choices come from the phase's current position, so SetPosition must run first. A
        // null id matches nothing and falls back to the first choice. With no choices at all the
        // role becomes null.
        var options = RoleOptionsFor(phase);
        var role = options.FirstOrDefault(o => string.Equals(o.RoleId, roleId, StringComparison.Ordinal))
            ?? options.FirstOrDefault();
        if (phase == ScoringPhase.InPossession)
        {
            SelectedInPossessionRole = role;
        }
        else
        {
            SelectedOutOfPossessionRole = role;
        }
    }

    /// <summary>Players already chosen anywhere on the pitch.</summary>
    public IReadOnlySet<long> AssignedUniqueIds =>
        AllEntries
            .Where(e => e.Player is not null)
            .Select(e => e.Player!.UniqueId)
            .ToHashSet();
}
