using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Charts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Settings;
using static IxreVia.Contracts.PlayerScoreColumns;

namespace IxreVia.ViewModels.Players;

public sealed partial class PlayerSearchViewModel : PageViewModel, IBubbleChartSource
{
    public const int PageSize = 100;
    private const string AnyNation = "Any";
    private const string AnyGender = "Any";
    private const string DefaultPositionKey = "ST";
    /// <summary>
    /// An age maximum of this value or above, or zero, sends no upper age bound.
    /// </summary>
    private const int OpenEndedAge = 100;
    /// <summary>
    /// A reputation maximum of this value or above sends no upper bound.
    /// </summary>
    private const int OpenEndedReputation = 10_000;
    /// <summary>
    /// The familiarity floor sent for each ticked position filter.
    /// </summary>
    private const int ListedFamiliarity = 15;

    private readonly ICareerGateway _gateway;
    private readonly ICareerContext _careers;
    private readonly ColumnLayoutStore _columnLayout;
    private readonly ColumnPresetStore _columnPresets;
    private readonly IShortlistContext _shortlist;
    private bool _scoresLocked;

    /// <summary>
    /// The search starts over one scope at <see cref="DefaultPositionKey"/> with no role, among every
    /// scored position, with the catalogue's columns.
    /// </summary>
    public PlayerSearchViewModel(ICareerGateway gateway, ICareerContext careers, ColumnLayoutStore columnLayout,
        ColumnPresetStore columnPresets, IShortlistContext shortlist)
    {
        _gateway = gateway;
        _careers = careers;
        _columnLayout = columnLayout;
        _columnPresets = columnPresets;
        _shortlist = shortlist;
        PositionChoices = ScoredPositions.All;
        SaveName = string.Empty;
        AlwaysRequestedColumns = [];
        MaxAge = OpenEndedAge; MaxCurrentAbility = 200; MaxPotentialAbility = 200;
        MaxCurrentReputation = OpenEndedReputation; MaxWorldReputation = OpenEndedReputation;
        _scopes.Add(new SearchScope(1, DefaultPositionKey));
        RebuildColumns();
    }

    /// <summary>
    /// Invoked by BuildFilter after every filter from this page, before only the non-cheat pass.
    /// </summary>
    public Action<PlayerFilter>? FilterConstraint { get; set; }

    /// <summary>
    /// When set, replaces effective CA now at the primary position as the sort used with no grid
    /// sort.
    /// </summary>
    public string? DefaultSortOverride { get; set; }

    /// <summary>Columns requested on every page even when the grid isn't showing them — the chart's two axes, when it's open.</summary>
    public IReadOnlyList<string>? AlwaysRequestedColumns { get; set; }

    public bool ScoresLocked
    {
        get => _scoresLocked;
        set
        {
            if (_scoresLocked == value) return;
            _scoresLocked = value;
            // Locking empties every position-dependent column, so the catalogue must be rebuilt.
            RebuildColumns();
            RaiseChanged();
        }
    }

    private FigureFormat _figures = FigureFormat.Full;

    public FigureFormat Figures
    {
        get => _figures;
        set
        {
            // A null format throws rather than being stored.
            ArgumentNullException.ThrowIfNull(value);
            if (_figures == value) return;
            _figures = value;
            // Filters on figures the new format hides are cleared before the columns rebuild, so
            // nothing keeps filtering on a column that is gone.
            if (value.IsNonCheat) ClearNonCheatFilters();
            RebuildColumns();
            RaiseChanged();
        }
    }

    public bool IsNonCheat => Figures.IsNonCheat;

    /// <summary>
    /// Toggled straight across from CA and PA, so a stored band left standing
    /// would silently keep restricting a search the player can no longer see.
    /// </summary>
    private void ClearNonCheatFilters()
    {
        // Copied to a list first because the loop removes from the set it walks.
        foreach (var property in _identityFilters.Where(p => !Figures.FiltersPlayerProperty(p)).ToList())
        {
            _identityFilters.Remove(property);
            ClearIdentityFilter(property);
        }
        // CA and PA go back to their open 0..200 bands, which BuildFilter sends as no filter.
        MinCurrentAbility = 0; MaxCurrentAbility = 200;
        MinPotentialAbility = 0; MaxPotentialAbility = 200;
        MinEffectiveCa = 0; IncludeRetrainable = false;
        _dedicatedFilters.Remove(EffectiveCaFilterKey);
        // Attribute rows on hidden figures are dropped, not held.
        AttributeFilters.RemoveAll(row => !Figures.FiltersPlayerProperty(row.Column.Property));
    }

    private bool _columnsRestored;

    /// <summary>
    /// Applies the saved column arrangement once. A no-op on every later call: the
    /// search page is hosted once and rebuilt from its snapshot when revisited, so without
    /// the guard a persisted layout would clobber the snapshot's arrangement each time.
    /// </summary>
    public async Task RestoreColumnsAsync()
    {
        if (_columnsRestored) return;
        // Set before the await, so a second call made while the first is still loading also
        // returns at once.
        _columnsRestored = true;
        var saved = await _columnLayout.LoadAsync();
        // No saved layout leaves the defaults; saved keys for columns not in the current catalogue
        // are kept for when those columns appear.
        if (saved is not null)
            foreach (var (key, shown) in saved)
                ColumnVisibility[key] = shown;
        RebuildColumns();
        RaiseChanged();
    }

    [ObservableProperty] public partial string? SaveName { get; private set; }
    [ObservableProperty] public partial string? StatusLine { get; private set; }
    [ObservableProperty] public partial string? ResultSummary { get; private set; }
    [ObservableProperty] public partial string? ResultDetail { get; private set; }
    [ObservableProperty] public partial bool IsBusy { get; private set; }
    [ObservableProperty] public partial bool IsDatabaseAvailable { get; private set; }
    public bool HasProjection { get; private set; }

    /// <summary>
    /// False on a career whose engine scores are anyone's guess - CM 01/02,
    /// where T15 cannot be read at all. Then no score mentions an engine at
    /// all: saying what a score is and then admitting there is no such score
    /// would be worse than never mentioning it.
    /// </summary>
    public bool HasMatchEngineRoleFit { get; private set; }

    /// <summary>
    /// Which role-fit columns have no engine behind them at all, on which
    /// database this is - right now only Out of Possession Support and
    /// Defensive earlier than the FM27 column. Filtering those by the one
    /// fit that does exist would hide every player they have: the column
    /// says no such score exists and the filter would say it is <i>some</i>
    /// score that does not exist, nulling the whole predicate out.
    /// </summary>
    public IReadOnlySet<string> UnscoredRoleFitColumns { get; private set; } = new HashSet<string>();

    /// <summary>
    /// Whether `RoleFit` is a real FM27 dataset role fit (MRUGP overall - each player weighted toward
    /// the position they play most), which is both rather nearer the FM player's own numbers and the
    /// only length the game's own shortlist uses, so the 20 BGP column is hidden in its favour. On
    /// every other database `RoleFit` is the MRUBGP figure, and the 20 BGP column stays.
    /// </summary>
    public bool HasFmRoleRating { get; private set; }

    /// <summary>Whether the FM27 role rating rather than the matchengine fit is what the grid's two role-fit columns hold.</summary>
    public bool ShowsRoleRating => HasFmRoleRating && Figures.ShowsRoleRating;

    public IReadOnlyList<ScoredPosition> PositionChoices { get; }

    /// <summary>
    /// The positions and roles the search is over. There's always one - the original
    /// controls - and holding control again adds a second, which is what turns twelve
    /// columns of six positions into twelve columns of two, six pair averages and six
    /// tactical fits between them.
    /// </summary>
    public IReadOnlyList<SearchScope> Scopes => _scopes;
    /// <summary>
    /// Throws if _scopes is empty; RemoveScope never removes the primary.
    /// </summary>
    private SearchScope Primary => _scopes[0];

    /// <summary>How many positions and roles a search can be over at once.</summary>
    public const int MaxScopes = 2;

    private readonly List<SearchScope> _scopes = [];

    /// <summary>Every position and role row after the first, which the grid is showing but the original controls are not.</summary>
    public IEnumerable<SearchScope> AddedScopes => _scopes.Skip(1);

    public bool CanAddScope => _scopes.Count < MaxScopes;

    /// <summary>The primary position. Setters live below the collection they search.</summary>
    public string PositionKey => Primary.PositionKey;
    public ScoredPosition Position => Primary.Position;

    /// <summary>
    /// What the column and filter headings answer to: one position when that is all there is,
    /// both when there are two - and likewise for two roles of the same position, so two
    /// left-backs read as "Left-Back" twice rather than as nothing new.
    /// </summary>
    public string ScopeDisplayName
    {
        get
        {
            var names = _scopes.Select(s => s.Position.DisplayName).Distinct(StringComparer.Ordinal).ToList();
            // One name when every scope shares a position; two give "A and B", and any further
            // names would join the earlier ones with commas.
            return names.Count == 1 ? names[0] : $"{string.Join(", ", names.SkipLast(1))} and {names[^1]}";
        }
    }

    /// <summary>The primary role. Setters live below the collection they search.</summary>
    public IReadOnlyList<PlayerColumns.RoleChoice> RoleChoices => Primary.RoleChoices;
    public PlayerColumns.RoleChoice Role => Primary.Role;

    public string RoleId
    {
        get => Primary.RoleId;
        // An id not among RoleChoices resolves to null and clears the role.
        set => SetRole(RoleChoices.FirstOrDefault(role => role.Id == value));
    }

    public void SetPosition(string positionKey)
    {
        SetScopePosition(Primary, positionKey);
    }

    /// <summary>
    /// Selection already resets the score half's bounds in the same place (see
    /// below), so a score threshold on a relation like <c>StartingPosition</c>
    /// survives changing roles for as long as its keys are valid - and has no
    /// meaning if they are not, which is what closes the loop for good.
    /// </summary>
    public void SetRole(PlayerColumns.RoleChoice? role)
    {
        SetScopeRole(Primary, role);
    }

    public void SetScopePosition(SearchScope scope, string positionKey)
    {
        // A position the old career had but the loaded one has none of must leave the scope as it is, rather than
        // orphan it onto a position whose selector rows don't exist any more.
        if (!_scopes.Contains(scope) || positionKey == scope.PositionKey
            || PositionChoices.All(p => p.Key != positionKey)) return;
        // The old position's role-fit row leaves the flyout before the position changes.
        _dedicatedFilters.Remove(scope.RoleFitFilterKey);
        scope.SetPosition(positionKey);
        RebuildColumns();
        RaiseChanged();
    }

    public void SetScopeRole(SearchScope scope, PlayerColumns.RoleChoice? role)
    {
        // The same role id, null to null included, is a no-op.
        if (!_scopes.Contains(scope) || role?.Id == scope.Role?.Id) return;
        scope.Role = role;
        // Clearing the role zeroes its floor and drops its flyout row, so no stale floor comes
        // back with the next role.
        if (role is null)
        {
            scope.MinRoleFit = 0;
            _dedicatedFilters.Remove(scope.RoleFitFilterKey);
        }
        RebuildColumns();
        RaiseChanged();
    }

    public void SetScopeRoleId(SearchScope scope, string roleId) =>
        SetScopeRole(scope, scope.RoleChoices.FirstOrDefault(role => role.Id == roleId));

    /// <summary>Adds a second position and role, defaulting to the position already in view with none yet chosen, so the grid keeps one column per position the whole way through choosing it.</summary>
    public SearchScope? AddScope()
    {
        if (!CanAddScope) return null;
        // Added scopes count from slot 2, and the first free slot is reused after a removal.
        var slot = 2;
        while (_scopes.Any(s => s.Slot == slot)) slot++;
        // A new scope takes the primary's position and no role.
        var scope = new SearchScope(slot, PositionKey);
        _scopes.Add(scope);
        RebuildColumns();
        RaiseChanged();
        return scope;
    }

    public void RemoveScope(SearchScope scope)
    {
        // The primary can never be removed; a scope not in the list is ignored.
        if (scope.IsPrimary || !_scopes.Remove(scope)) return;
        _dedicatedFilters.Remove(scope.RoleFitFilterKey);
        RebuildColumns();
        RaiseChanged();
    }

    private SearchScope? ScopeOfFilter(string key) =>
        _scopes.FirstOrDefault(s => s.RoleFitFilterKey == key);

    /// <summary>"Min role fit" on its own while one scope exists, so every existing capture, preset and recording reads exactly as it did; the role's name joins it the moment a second scope has one to tell apart from the first.</summary>
    public string RoleFitFilterLabel(SearchScope scope)
    {
        var role = scope.Role;
        // The role only joins the label once two scopes have roles. Example: a lone scope at
        // another position than the primary reads "Min role fit (GK)".
        var prefix = role is null || _scopes.Count(s => s.Role is not null) <= 1
            ? "Min role fit"
            : $"Min role fit {(role.Role.IsInPossession ? "in possession" : "out of possession")} ({role.Role.ShortName})";
        return scope.PositionKey == PositionKey ? prefix : $"{prefix} ({scope.PositionKey})";
    }

    public string? Search { get; set; }
    public string? QuickSearch { get; set; }
    public string? ClubSearch { get; set; }
    public bool HasNoClub { get; set; }

    private IEnumerable<string> _positionFilters = [];

    public IEnumerable<string> PositionFilters
    {
        get => _positionFilters;
        set => _positionFilters = value ?? [];
    }

    public string? NationFilter { get; set; } = AnyNation;
    public string? GenderFilter { get; set; } = AnyGender;

    /// <summary>Which of the two kinds of player — regens and non-regens — the search keeps; the other is filtered out.</summary>
    public string? NewgenFilter { get; set; } = NewgenFilterOptions.Default;

    public IReadOnlyList<string> NewgenOptions => NewgenFilterOptions.Options;

    private IEnumerable<string> _traitFilters = [];

    public IEnumerable<string> TraitFilters
    {
        get => _traitFilters;
        set => _traitFilters = value ?? [];
    }

    /// <summary>The least-suited to his best role anyone at each of the grid's two clubs is, for the "fits a role somewhere at X" pair. Null keeps among those two clubs both because no target reaches an answer and because no clubs are named.</summary>
    public int? WorstSquadFitRank { get; set; }

    /// <summary>First Team through Not Suitable; the head club's own rows when there is no second.</summary>
    public IReadOnlyList<int> SquadFitRankOptions { get; } = SquadFitColumns.Ranks;

    /// <summary>"First Team or better" and so on — the same words the column's rank cell uses, so picking a floor answers exactly the question the column asks.</summary>
    public static string SquadFitFloorName(int rank) => rank == 0
        ? SquadFitColumns.Wording(0)
        : SquadFitColumns.Wording(rank) + " or better";

    private IEnumerable<string> _joinLikelihoodBandFilters = [];

    /// <summary>The words from <see cref="JoinLikelihoodColumns.SearchableBands"/>, what the filter can ask for.</summary>
    public IEnumerable<string> JoinLikelihoodBandFilters
    {
        get => _joinLikelihoodBandFilters;
        set => _joinLikelihoodBandFilters = value is null ? [] : JoinLikelihoodColumns.CurrentBands(value);
    }

    public IReadOnlyList<string> JoinLikelihoodBandOptions => JoinLikelihoodColumns.SearchableBands;

    private JoinInterestKind _joinInterestKind = JoinInterestKind.Transfer;

    /// <summary>Which of each pair's two answers — stored against the other, or against his own new club — the drop-down and the filter both read. Switching it moves the released-player columns to match.</summary>
    public JoinInterestKind JoinInterestKind
    {
        get => _joinInterestKind;
        set
        {
            if (_joinInterestKind == value) return;
            _joinInterestKind = value;
            // Rebuilt because the interest column in the catalogue follows this kind.
            RebuildColumns();
            RaiseChanged();
        }
    }

    public IReadOnlyList<JoinInterestKindChoice> JoinInterestKindOptions { get; } =
        [.. Enum.GetValues<JoinInterestKind>().Select(k => new JoinInterestKindChoice(k, JoinLikelihoodColumns.KindName(k)))];

    private IEnumerable<string> _workPermitFilters = [];

    /// <summary>Words from <see cref="WorkPermitColumns.SearchableValues"/>.</summary>
    public IEnumerable<string> WorkPermitFilters
    {
        get => _workPermitFilters;
        set => _workPermitFilters = value ?? [];
    }

    public IReadOnlyList<string> WorkPermitOptions => WorkPermitColumns.SearchableValues;
    public int MinAge { get; set; }
    public int MaxAge { get; set; }
    /// <summary>Age 100 meaning "100 and over, with no upper limit" — the UI binds the AgeRangeSlider's
    /// Ceiling to this so the thumb sits at the very end. Not Avalonia-specific; it's plain data.</summary>
    public int AgeCeiling => OpenEndedAge;
    public int MinHeightCm { get; set; }
    public int MaxHeightCm { get; set; }
    public int MinCurrentAbility { get; set; }
    public int MaxCurrentAbility { get; set; }
    public int MinPotentialAbility { get; set; }
    public int MaxPotentialAbility { get; set; }
    public int MinWageGbpPerWeek { get; set; }
    public int MaxWageGbpPerWeek { get; set; }
    public int MinAskingPriceGbp { get; set; }
    public int MaxAskingPriceGbp { get; set; }
    public int MinCurrentReputation { get; set; }
    public int MaxCurrentReputation { get; set; }
    public int MinWorldReputation { get; set; }
    public int MaxWorldReputation { get; set; }
    /// <summary>Finds only the players currently on the shortlist pad. Empty when there is no open career - nothing to find anywhere, so nothing conflicts with a player having to be somewhere.</summary>
    public bool InShortlistOnly { get; set; }

    private bool _useProjectedAttributes;

    public bool UseProjectedAttributes
    {
        get => _useProjectedAttributes;
        set
        {
            if (_useProjectedAttributes == value) return;
            _useProjectedAttributes = value;
            // Which scores the projection replaces depends on it, not just some of the figures they're
            // built from, so an open results grid needs rebuilding too rather than only the form itself.
            if (ShowsProfileScores) RebuildColumns();
        }
    }

    /// <summary>Zero means the threshold is off — the ability filter only applies above zero, mirroring MinCurrentAbility/MinWage etc. — which it is until asked.</summary>
    public int MinEffectiveCa { get; set; }
    public bool IncludeRetrainable { get; set; }

    /// <summary>The role and position both search halves share the one position (and, from here, the one role) a player occupies, so the bounds live here instead of on either half's form.</summary>
    public int MinRoleFit { get => Primary.MinRoleFit; set => Primary.MinRoleFit = value; }

    /// <summary>Keyed by skill name — insertion order doesn't matter, only membership and lookup.</summary>
    public Dictionary<string, SkillBand> SkillBandMinimums { get; } = new(StringComparer.Ordinal);

    public IReadOnlyList<MatchEngineSkillDescription> Skills => MatchEngineSkillDescriptions.All;

    /// <summary>Goalkeepers have no match-engine skill bands to filter on.</summary>
    public bool HasSkills => PositionKey != "GK";

    public SkillBand? SkillBandMinimum(string skill) =>
        SkillBandMinimums.TryGetValue(skill, out var band) ? band : null;

    public void SetSkillBandMinimum(string skill, SkillBand? band)
    {
        // Null removes the skill's minimum rather than storing one.
        if (band is { } value)
        {
            SkillBandMinimums[skill] = value;
            return;
        }
        SkillBandMinimums.Remove(skill);
    }

    public List<AttributeFilterRow> AttributeFilters { get; } = [];
    public List<ScoreFilterRow> ScoreFilters { get; } = [];

    /// <summary>Every column that has a minimum set — attribute, role fit, CA and band filters alike — since they all
    /// narrow the result set the same way, so counting them apart would tell the user how they widened the search.</summary>
    public int ActiveFilterCount =>
        AttributeFilters.Count(r => r.IsSet) + ScoreFilters.Count(r => r.IsSet) + (string.IsNullOrWhiteSpace(Search) ? 0 : 1)
        + (string.IsNullOrWhiteSpace(ClubSearch) && !HasNoClub ? 0 : 1)
        + (PositionFilters.Any() ? 1 : 0)
        + (NationFilter != AnyNation ? 1 : 0)
        + (GenderFilter != AnyGender ? 1 : 0)
        + (NewgenFilter != NewgenFilterOptions.Default ? 1 : 0)
        + (TraitFilters.Any() ? 1 : 0)
        + (WorstSquadFitRank is not null ? 1 : 0)
        + (JoinLikelihoodBandFilters.Any() ? 1 : 0)
        + (WorkPermitFilters.Any() ? 1 : 0)
        + (MinAge > 0 || MaxAge < OpenEndedAge ? 1 : 0)
        + (MinHeightCm > 0 || MaxHeightCm > 0 ? 1 : 0)
        + (MinCurrentAbility > 0 || MaxCurrentAbility < 200 ? 1 : 0)
        + (MinPotentialAbility > 0 || MaxPotentialAbility < 200 ? 1 : 0)
        + (MinWageGbpPerWeek > 0 || MaxWageGbpPerWeek > 0 ? 1 : 0)
        + (MinAskingPriceGbp > 0 || MaxAskingPriceGbp > 0 ? 1 : 0)
        + (MinCurrentReputation > 0 || MaxCurrentReputation < OpenEndedReputation ? 1 : 0)
        + (MinWorldReputation > 0 || MaxWorldReputation < OpenEndedReputation ? 1 : 0)
        + (InShortlistOnly ? 1 : 0)
        + (ChartSelection is not null ? 1 : 0)
        + (MinEffectiveCa > 0 ? 1 : 0)
        + _scopes.Count(s => s.Role is not null && s.MinRoleFit > 0)
        + SkillBandMinimums.Count;

    public string? ChartX { get; set; }
    public string? ChartY { get; set; }
    public string? ChartSize { get; set; }

    public int ChartLabelTop { get; set; }

    public IReadOnlyList<ChartFieldOption> ChartFieldOptions { get; private set; } = [];

    string IBubbleChartSource.NothingToChart => "No career is open to chart.";

    public IReadOnlyCollection<long>? ChartSelection { get; private set; }

    /// <summary>
    /// Duplicates are dropped and the ids are copied, so later changes to the caller's sequence
    /// don't reach the filter.
    /// </summary>
    public void SelectFromChart(IEnumerable<long> uniqueIds) =>
        ChartSelection = [.. uniqueIds.Distinct()];

    public void ClearChartSelection() => ChartSelection = null;

    public async Task<IBubbleChart?> LoadChartAsync(CancellationToken ct = default)
    {
        // No chart without a loaded, available career.
        if (!IsDatabaseAvailable || _loaded is not { } career) return null;
        // An unset or no-longer-chartable axis falls back to Age and Pos:EffCaNow, and the
        // fallback is written back so the picker shows it.
        var x = ChartColumn(ChartX) ?? ChartColumn(ChartX = "Age")!;
        var y = ChartColumn(ChartY) ?? ChartColumn(ChartY = "Pos:EffCaNow")!;
        var size = ChartSize is null ? null : ChartColumn(ChartSize);
        // A size that is no longer chartable is cleared rather than kept.
        if (size is null) ChartSize = null;
        // The grid's sort carries over to the chart request; with none, the default column
        // descending.
        var (sortColumn, descending) = GridSort ?? (DefaultSortColumn, true);
        var request = new PlayerChartRequest(BuildFilter(), x.Property, y.Property, size?.Property,
        [
            new SortSpec(sortColumn, descending)
        ], 5000);
        var data = await _gateway.ChartPlayersAsync(career.Key, request, ct);
        // Quadrants and the league median line are drawn only while the axes still match the
        // preset that set them.
        var phasePreset = ActiveChartPreset == PhaseFitPreset;
        var phaseQuadrants = phasePreset ? new ChartQuadrants(GoodAtBothFit, GoodAtBothFit,
            "Good at both", "Only with the ball", "Only without it") : null;
        var valueReference = ActiveChartPreset == ValueMapPreset ? await LeagueMedianLineAsync(career.Key, y, data, ct) : null;
        var view = new PlayerChartSpec { X = x, Y = y, Size = size, Data = data,
            LabelTop = ChartLabelTop,
            SortedBy = Catalogue.FirstOrDefault(c => c.Property == sortColumn)?.Name ?? sortColumn,
            ColourByAge = ChartColourByAge, ShowFrontier = ChartFrontier, Quadrants = phaseQuadrants,
            YReference = valueReference };
        return view;
    }

    private PlayerColumn? ChartColumn(string? key) =>
        Catalogue.FirstOrDefault(c => c.VisibilityKey == key && PlayerChartSpec.IsChartable(c));

    /// <summary>
    /// The first of <paramref name="keys"/> that is on offer, else <c>null</c>.
    /// Catalogue, not grid visibility: a preset's whole job is to set its own
    /// columns, so demanding they already be on show would defeat it.
    /// </summary>
    private string? FirstChartable(params string?[] keys) =>
        keys.FirstOrDefault(k => k is not null && ChartColumn(k) is not null);

    public bool ChartFrontier { get; set; }

    bool IBubbleChartSource.CanColourByAge => true;

    public bool ChartColourByAge { get; set; }

    // One deliberately simple and easy to extend set for now! Adding a preset here, with the
    // fields it puts into place, is all it takes to add a chart preset elsewhere.

    /// <summary>
    /// In possession against out of possession, against the two roles actually loaded - floored, because a
    /// half-point is not a difference you can see on a 20x20 plot and the outside edge is the point.
    /// </summary>
    public const string PhaseFitPreset = "phase-fit";

    /// <summary>Asking price against effective CA, with the league's median at the position laid across whether anyone's priced it.</summary>
    public const string ValueMapPreset = "value-map";

    /// <summary>
    /// The roles' own common floor (<see cref="RoleFitTerminology"/> says a role fit of 14 or over is "good"
    /// for a role), applied to both axes by the preset that uses a role fit as its two axes.
    /// </summary>
    public const double GoodAtBothFit = 14;

    private (string Key, string X, string Y)? _chartPreset;

    /// <summary>
    /// Whether a league's figure is already in hand for the career - fetched once, and replaced only when a
    /// different career is chartable, since which league his club is in is not going to change under the same
    /// search.
    /// </summary>
    private (string CareerKey, LeagueEffectiveCaDto? League)? _chartLeague;

    /// <summary>The key of whichever preset the axes still match, or <c>null</c> once the player interferes with them.</summary>
    public string? ActiveChartPreset =>
        _chartPreset is { } p && p.X == ChartX && p.Y == ChartY && ChartPresetAxes(p.Key).HasValue ? p.Key : null;

    public IReadOnlyList<ChartPreset> ChartPresets
    {
        get
        {
            var presets = new List<ChartPreset>();
            if (ChartPresetAxes(PhaseFitPreset) is not null)
                presets.Add(new ChartPreset(PhaseFitPreset, "Phase fit",
                    "In-possession role fit against out-of-possession role fit, as he is today: the shaded corner "
                    + $"is {GoodAtBothFit:0}/20 or more on both, the same role fit the squad planner shows. Bubble "
                    + "size is effective CA now; colour is age."));
            if (ChartPresetAxes(ValueMapPreset) is not null)
                presets.Add(new ChartPreset(ValueMapPreset, "Value map",
                    "Asking price against effective CA now, with the league's median at the position marked. "
                    + "Colour is age."));
            return presets;
        }
    }

    /// <remarks>
    /// Hides rather than greys for the same reason the attributes preset does: a button
    /// that might work is one thing, one that can't is another.
    /// </remarks>
    public (string X, string Y, string? Size)? ChartPresetAxes(string key)
    {
        // Locked scores offer no preset, so its button hides.
        if (ScoresLocked) return null;
        var position = Primary.PositionKey;
        // Prefers the Pin:Now column at the primary position, else Pos:EffCaNow; null when neither
        // is chartable.
        var caNow = FirstChartable($"Pin:Now:{position}", "Pos:EffCaNow");
        switch (key)
        {
            case PhaseFitPreset:
                if (!ShowsProfileScores) return null;
                // Only the first two scopes with a role count; the preset needs one in-possession
                // and one out-of-possession role among them.
                var roles = _scopes.Where(s => s.Role is not null).Take(2).ToList();
                var inPossession = roles.FindIndex(s => s.Role!.Role.IsInPossession);
                var outOfPossession = roles.FindIndex(s => !s.Role!.Role.IsInPossession);
                if (inPossession < 0 || outOfPossession < 0) return null;
                // Column keys count roles from 1 in scope order, so the second roled scope's fit
                // is Pin:FitNow:2, with Pin:FitFam:2 as the fallback.
                var inPossessionFit = FirstChartable($"Pin:FitNow:{inPossession + 1}", $"Pin:FitFam:{inPossession + 1}");
                var outOfPossessionFit = FirstChartable($"Pin:FitNow:{outOfPossession + 1}", $"Pin:FitFam:{outOfPossession + 1}");
                return inPossessionFit is not null && outOfPossessionFit is not null
                    // The pair average, when there is one to graph.
                    ? (inPossessionFit, outOfPossessionFit, FirstChartable("Pin:Now:Avg") ?? caNow)
                    : null;
            case ValueMapPreset:
                // The value map needs only a chartable asking price and an effective CA column;
                // ShowsProfileScores does not matter to it.
                var price = FirstChartable(nameof(PlayerRow.AskingPriceGbp));
                return price is not null && caNow is not null ? (price, caNow, null) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Sets the preset's axes and bubble size and turns on colouring by age. Does not touch
    /// any filter.
    /// </summary>
    public void ApplyChartPreset(string key)
    {
        // An unavailable preset leaves every axis as it was.
        if (ChartPresetAxes(key) is not var (x, y, size)) return;
        ChartX = x; ChartY = y; ChartSize = size; ChartColourByAge = true;
        // The recorded axes let ActiveChartPreset tell when the player has since changed them.
        _chartPreset = (key, x, y);
    }

    /// <summary>
    /// Which league his club is in, and that league's median effective CA at the position being charted -
    /// the dashed line across it. When the club's league is not known, the line labels itself
    /// with what it was drawn from instead: <see cref="BubblePlot.Median"/> of the plotted bubbles.
    /// The league is fetched once per career, never per chart re-plot.
    /// </summary>
    private async Task<ChartReferenceLine?> LeagueMedianLineAsync(string careerKey, PlayerColumn y, PlayerChartResponse data, CancellationToken ct)
    {
        // The lookup, a failed one included, is cached per career key, so a failure is not retried
        // until another career is charted.
        if (_chartLeague?.CareerKey != careerKey)
        {
            LeagueEffectiveCaDto? league = null;
            try
            {
                var squad = await _gateway.SquadAsync(careerKey, ct);
                league = await _gateway.LeagueEffectiveCaAsync(careerKey, squad.ClubId, ct);
            }
            catch (GatewayException)
            {
                // No squad, or no league loaded for it - the sample's median takes the line.
            }
            _chartLeague = (careerKey, league);
        }
        // The median is taken at the Y column's own position when it has one, else at the primary
        // position.
        var position = y.Position ?? Primary.PositionKey;
        // Only league entries at that position count; none of them gives no league median, and the
        // plotted sample takes over.
        if (_chartLeague?.League is { } chartLeague
            && BubblePlot.Median(chartLeague.Best.Where(b => b.PositionKey == position).Select(b => b.EffectiveCa)) is { } v)
            return new ChartReferenceLine(v, $"{chartLeague.DivisionName} median at {position}: {v:N0}");
        // Points with no shown Y value are left out; no points at all means no line.
        var shown = BubblePlot.Median(data.Points.Select(p => PlayerChartSpec.Shown(y, p.Y)).OfType<double>());
        return shown is not { } m ? null : new ChartReferenceLine(m, $"Median of those plotted: {m:N0}");
    }

    /// <summary>Every column the results grid can show.</summary>
    public IReadOnlyList<PlayerColumn> Catalogue { get; private set; } = [];

    private IReadOnlyList<PlayerColumn> _positionColumns = [];

    private bool _showsValueRank;

    public bool ShowsValueRank
    {
        get => _showsValueRank;
        set
        {
            if (_showsValueRank == value) return;
            _showsValueRank = value;
            RebuildColumns();
            RaiseChanged();
        }
    }

    /// <summary>Whether this search has a tactical fit to offer at all: the squad planner (and only it) switches on a card showing it for a translatable tactic with an answer, or the same score across every saved tactic once there is none.</summary>
    public bool OffersTacticalFit { get; init; }

    /// <summary>What <see cref="PlayerColumns.TacticalFitColumns"/> asks the engine: the primary position's primary role and the card's selected tactic, or none when there is nothing to ask with.</summary>
    public TacticalFitSpec? TacticalFit
    {
        get
        {
            if (!OffersTacticalFit) return null;
            // Only scopes at the primary position count, and both an in-possession and an
            // out-of-possession role are needed, else null.
            var byPossession = _scopes
                .Where(s => s.PositionKey == PositionKey).Select(s => s.Role?.Role)
                .OfType<ScoredPositionRole>().ToList();
            var inPossession = byPossession.FirstOrDefault(r => r.IsInPossession);
            var outOfPossession = byPossession.FirstOrDefault(r => !r.IsInPossession);
            // The neutral tactic is sent as no tactic index.
            return inPossession is not null && outOfPossession is not null
                ? new TacticalFitSpec(PositionKey, inPossession.RoleId, outOfPossession.RoleId,
                    TacticChoice < 0 ? null : TacticChoice)
                : null;
        }
    }

    /// <summary>Two roles' scores averaged to one number each, one column per position. Null when there is nothing to average.</summary>
    public PairAverageSpec? PairAverage
    {
        get
        {
            // With profile scores on, even a single scope gets a spec so its role fit can be
            // averaged in; otherwise only a pair of scopes gets one.
            if (ShowsProfileScores && _scopes.Count is 1 or 2)
            {
                var terms = _scopes
                    .Where(s => s.Role is not null).Take(2)
                    .Select(s => FamiliarRoleFitTerm(s.Role!))
                    .ToList();
                var relocation = _scopes.Count == 2 ? PairOf(_scopes[0], _scopes[1]) : null;
                // Effective CA terms only when two scopes sit at different positions.
                List<AveragedColumn> effectiveCa = _scopes.Count != 2 || _scopes[0].PositionKey == _scopes[1].PositionKey ? []
                    : [new AveragedColumn(MatchEngineScoreColumns.EffectiveCa(_scopes[0].PositionKey), 1),
                        new AveragedColumn(MatchEngineScoreColumns.EffectiveCa(_scopes[1].PositionKey), 1)];
                return new PairAverageSpec(relocation?.RoleFit ?? [], relocation?.EffectiveCa ?? [], terms, effectiveCa);
            }
            return _scopes.Count == 2 ? PairOf(_scopes[0], _scopes[1]) : null;
        }
    }

    private PairAverageSpec? PairOf(SearchScope first, SearchScope second)
    {
        // Two scopes on the same role id would average a number with itself, so they add no role
        // terms.
        List<AveragedColumn> terms =
            first.Role is not { } a || second.Role is not { } b || a.Id == b.Id
                ? []
                : [RoleFitTerm(a), RoleFitTerm(b)];
        // The same position likewise adds no effective CA terms.
        List<AveragedColumn> potential = first.PositionKey == second.PositionKey
            ? []
            : [new AveragedColumn(MatchEngineScoreColumns.EffectiveCaNow(first.PositionKey), 1),
                new AveragedColumn(MatchEngineScoreColumns.EffectiveCaNow(second.PositionKey), 1)];
        // Null when neither kind of term applies.
        return terms.Count > 0 || potential.Count > 0 ? new PairAverageSpec(terms, potential, null, null) : null;
    }

    /// <summary>The role fit term, measured at the role's own position when the engine scores the role.</summary>
    private AveragedColumn FamiliarRoleFitTerm(PlayerColumns.RoleChoice role) =>
        PlayerColumns.UsesMatchEngineRoleFit(role, HasMatchEngineRoleFit, UnscoredRoleFitColumns)
            ? RoleFitTerm(role) with { FamiliarityAt = role.Role.PositionKey }
            : RoleFitTerm(role);

    private bool _showsProfileScores = true;

    public bool ShowsProfileScores
    {
        get => _showsProfileScores;
        set
        {
            if (_showsProfileScores == value) return;
            _showsProfileScores = value;
            RebuildColumns();
            RaiseChanged();
        }
    }

    /// <summary>Full weight for a match-engine role fit, a fifth of it for any other.</summary>
    private AveragedColumn RoleFitTerm(PlayerColumns.RoleChoice role) => new(
        PlayerColumns.RoleFitColumn(role, HasMatchEngineRoleFit, UnscoredRoleFitColumns).Property,
        PlayerColumns.UsesMatchEngineRoleFit(role, HasMatchEngineRoleFit, UnscoredRoleFitColumns) ? 1 : .2);
    public IReadOnlyList<TacticOption> TacticOptions { get; private set; } = [];

    public sealed record TacticOption(int Index, string Name);

    /// <summary>The neutral tactic's position, chosen when no saved tactic was wanted or none could be had.</summary>
    public const int NeutralTactic = -1;

    public int TacticChoice { get; private set; }

    public void SetTactic(int index)
    {
        // An index not on offer, or the current one, is ignored.
        if (TacticOptions.All(o => o.Index != index) || index == TacticChoice) return;
        TacticChoice = index;
        _tacticPicked = true;
        RebuildColumns();
        RaiseChanged();
    }

    // Whether the user already picked a tactic: a later load keeps that choice
    // rather than falling back to the first saved tactic.
    private bool _tacticPicked;

    private async Task LoadTacticsAsync(string careerKey)
    {
        IReadOnlyList<SavedTacticChoice> tactics;
        try
        {
            tactics = await _gateway.SavedTacticsAsync(careerKey);
        }
        catch (GatewayException)
        {
            // A failed read still leaves the neutral tactic on offer.
            tactics = [];
        }
        // The neutral tactic is always the first option.
        var options = new List<TacticOption> { new(NeutralTactic, "Neutral tactic") };
        options.AddRange(tactics.Select(t => new TacticOption(t.Index, t.Name)));
        TacticOptions = options;
        // A pick the user made survives reloads while that tactic still exists; otherwise the
        // first saved tactic, else neutral.
        if (!_tacticPicked || TacticOptions.All(o => o.Index != TacticChoice))
            TacticChoice = tactics.Count > 0 ? tactics[0].Index : NeutralTactic;
    }

    private void RebuildColumns()
    {
        // Locked scores give no position columns at all, so every block below is skipped.
        _positionColumns = ScoresLocked
            ? []
            : PlayerColumns.ForScopes(_scopes, HasMatchEngineRoleFit, ShowsValueRank, UnscoredRoleFitColumns, HasFmRoleRating, ShowsRoleRating);
        // Pair-average columns need two scopes.
        if (!ScoresLocked && _scopes.Count >= 2 && PairAverage is { } pair)
            _positionColumns = _positionColumns.Concat(PlayerColumns.PairAverageColumns(
                pair, _scopes[0].Role, _scopes[1].Role, _scopes[0].PositionKey, _scopes[1].PositionKey)).ToList();
        // Profile scores replace some of the columns built above rather than sitting beside them.
        if (!ScoresLocked && ShowsProfileScores)
            _positionColumns = _positionColumns.Where(c => !PlayerColumns.IsReplacedByProfileScores(c))
                .Concat(PlayerColumns.ProfileScoreColumns(_scopes, HasMatchEngineRoleFit, UnscoredRoleFitColumns,
                    Figures.ShowsCurrentAbility, UseProjectedAttributes && HasProjection, ShowsRoleRating)).ToList();
        if (!ScoresLocked && TacticalFit is { } tacticalFit)
        {
            var tactic = TacticOptions.FirstOrDefault(o => o.Index == TacticChoice);
            _positionColumns = _positionColumns.Concat(PlayerColumns.TacticalFitColumns(
                PlayerScoreColumns.ShortName(tacticalFit.InPossessionRoleId),
                PlayerScoreColumns.ShortName(tacticalFit.OutOfPossessionRoleId),
                tacticalFit.TacticIndex.HasValue ? tactic?.Name : null)).ToList();
        }
        // Non-cheat filtering runs after every addition above, so it also covers pair, profile and
        // tactical fit columns.
        if (IsNonCheat) _positionColumns = PlayerColumns.ForNonCheat(_positionColumns, Figures.Stars);
        // The interest column is swapped for the one matching JoinInterestKind, so switching the
        // kind changes the column in the same place.
        Catalogue = [..(IsNonCheat ? PlayerColumns.NonCheatNeutral : PlayerColumns.All)
            .Select(c => PlayerColumns.IsInterestColumn(c) ? PlayerColumns.InterestColumn(JoinInterestKind) : c)
            .Concat(_positionColumns)];
        ChartFieldOptions = Catalogue.Where(PlayerChartSpec.IsChartable)
            .Select(c => new ChartFieldOption(c.VisibilityKey, $"{c.SubgroupName} · {c.Name}")).ToList();
        // Kept by name, like ColumnVisibility above: each property expands to several
        // rows, and which of them is wanted has to survive a rebuild.
        var options = ScoreFilterOptions.ToDictionary(c => c.VisibilityKey, StringComparer.Ordinal);
        // Walked backwards because rows are removed in place.
        for (var i = ScoreFilters.Count - 1; i >= 0; i--)
        {
            var key = ScoreFilters[i].Column.VisibilityKey;
            // A row whose key, or its profile-score equivalent at the new position, still has a
            // column is rebound and keeps its bounds.
            if (ScoreFilterColumn(key, options) is { } rebound) { ScoreFilters[i].Column = rebound; continue; }
            // A lost profile-score row is held, so returning to that position brings it back; any
            // other lost row is dropped for good.
            if (PlayerColumns.IsProfileScoreKey(key))
                HoldScoreFilter(new PlayerSearchRowSnapshot(key, ScoreFilters[i].Min, ScoreFilters[i].Max));
            ScoreFilters.RemoveAt(i);
        }
        // Held rows whose column has come back are restored before CheckColumns compares the
        // visible columns.
        PlaceHeldScoreFilters(options);
        CheckColumns();
    }

    /// <summary>Keyed by each column's own name rather than position in the catalogue:
    /// the catalogue expands to a row per position and per CA value once its league or
    /// clubs are known, so an index taken before that rebuild would point at an
    /// unrelated column afterwards.</summary>
    public Dictionary<string, bool> ColumnVisibility { get; } = [];

    private readonly List<string> _columnOrder = [];

    public bool IsColumnVisible(PlayerColumn column) =>
        ColumnVisibility.TryGetValue(column.VisibilityKey, out var shown) ? shown : column.VisibleByDefault;

    public void SetColumnVisible(PlayerColumn column, bool visible)
    {
        ColumnVisibility[column.VisibilityKey] = visible;
        CheckColumns();
    }

    public void SetColumnsVisible(IEnumerable<PlayerColumn> columns, bool visible)
    {
        foreach (var column in columns) ColumnVisibility[column.VisibilityKey] = visible;
        CheckColumns();
    }

    /// <summary>Back to the catalogue's defaults for which columns show and in what order, for a grid that has been tidied to one question and needs reverting to the full inventory.</summary>
    public void ResetColumns()
    {
        ColumnVisibility.Clear();
        _columnOrder.Clear();
        RaiseChanged();
        CheckColumns();
    }

    /// <summary>Raised when a column is turned on that the last search could not have
    /// supplied - so the results showing the grid would need a rerun to fill it.</summary>
    public event EventHandler? ColumnsWidened;

    private HashSet<string>? _loadedColumns;

    private void CheckColumns()
    {
        var loaded = _loadedColumns;
        // Nothing to compare before the first page has loaded, and nothing to do while every
        // visible column's property was requested.
        if (loaded is null || VisibleColumns.All(c => loaded.Contains(c.Property))) return;

        // Once, not once per column turned on or off since the search last ran -
        // asking the grid's owner to rerun for every tick would run one search per
        // column the user happens to notice all at once.
        _loadedColumns = null;
        ColumnsWidened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every visible column's property, plus the ones always requested and the sort
    /// column, sorted - because the gateway keys its result cache on exactly this set, and a
    /// hash set's own enumeration order would make two identical column layouts look like
    /// two different queries to it.</summary>
    private List<string> RequestedColumns(string sortColumn) =>
        [.. VisibleColumns.Select(c => c.Property).Concat(AlwaysRequestedColumns ?? []).Append(sortColumn)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];

    /// <summary>Remembers which columns were on or off for the next open - persisted globally, not per
    /// save, because which stats you ask after is a property of you rather than the career.</summary>
    public Task SaveColumnsAsync() => _columnLayout.TrySaveAsync(SnapshotVisibility());

    private Dictionary<string, bool> SnapshotVisibility()
    {
        var map = new Dictionary<string, bool>(ColumnVisibility, StringComparer.Ordinal);
        // Every catalogued column gets an explicit entry, its default when never toggled, so the
        // saved layout restores the same grid even if a default later changes. Entries already set
        // win over defaults.
        foreach (var column in Catalogue) map.TryAdd(column.VisibilityKey, column.VisibleByDefault);
        return map;
    }

    /// <summary>The columns the grid shows, in the user's order. A column with no position of its own
    /// sits just after the one shown before it.</summary>
    public IEnumerable<PlayerColumn> VisibleColumns
    {
        get
        {
            var visible = Catalogue.Where(c => !c.Internal && IsColumnVisible(c)).ToList();
            // With no order saved, the catalogue's own order stands.
            if (_columnOrder.Count == 0) return visible;
            var ranks = new double[visible.Count];
            var previous = -1d;
            for (var i = 0; i < visible.Count; i++)
            {
                var index = _columnOrder.IndexOf(visible[i].VisibilityKey);
                // A column with no saved position takes a rank just after the column before it, so
                // it stays beside that neighbour. Example: order ["A", "C"] with A, B and C
                // visible ranks them 0, 0.001 and 1; if B were first instead, it would rank -0.999
                // and sort ahead of everything.
                previous = ranks[i] = index >= 0 ? index : previous + 0.001;
            }
            return visible.Select((column, i) => (Column: column, Rank: ranks[i]))
                .OrderBy(p => p.Rank).Select(p => p.Column).ToList();
        }
    }

    /// <param name="oldIndex">The position within <see cref="VisibleColumns"/>'s current order - the same order the grid renders its visible
    /// columns in, so an index taken there is the one a headers' control already passes along.</param>
    public void MoveColumn(int oldIndex, int newIndex)
    {
        var visible = VisibleColumns.Select(c => c.VisibilityKey).ToList();
        // Indexes out of range, or equal to each other, leave the order untouched.
        if (oldIndex < 0 || oldIndex >= visible.Count || newIndex < 0 || newIndex >= visible.Count
            || oldIndex == newIndex) return;

        // A column visible only because nothing said otherwise has no position yet; give
        // every visible column one now, in the positions it's already showing in, so they
        // all keep their order rather than scattering.
        var order = new List<string>(_columnOrder);
        // Each unplaced column goes directly after the column shown before it, or to the front
        // when it is shown first, so the grid's current look is written into the order before
        // anything moves. Example: order ["C"] with A, B and C visible becomes [A, C] and then [A,
        // B, C].
        for (var i = 0; i < visible.Count; i++)
            if (!order.Contains(visible[i]))
                order.Insert(i == 0 ? 0 : order.IndexOf(visible[i - 1]) + 1, visible[i]);

        // Only the slots the visible columns already hold are rewritten, so hidden columns keep
        // theirs. Example: order [A, X, B, C] with X hidden gives slots 0, 2 and 3; moving C to
        // the front writes C, A and B into them, giving [C, X, A, B].
        var slots = visible.Select(k => order.IndexOf(k)).Order().ToList();
        var key = visible[oldIndex];
        visible.RemoveAt(oldIndex);
        visible.Insert(newIndex, key);
        for (var i = 0; i < slots.Count; i++) order[slots[i]] = visible[i];

        _columnOrder.Clear();
        _columnOrder.AddRange(order);
        RaiseChanged();
    }

    /// <summary>What the grid's columns flyout groups its checkboxes by: one block per column group, each with its named subgroups underneath.</summary>
    public IReadOnlyList<PlayerColumnBlock> PickerSections =>
        PlayerColumns.SectionsOf(Catalogue.Where(c => !c.Internal));

    /// <summary>What static column toggling reports, and what a whole section's header checkbox reads - so it shows "all visible" rather than always re-enabling the lot.</summary>
    public int VisibleColumnCount(IEnumerable<PlayerColumn> columns) =>
        columns.Count(IsColumnVisible);

    /// <summary>Saved column arrangements, as the column preset store lists them.</summary>
    public IReadOnlyList<ColumnPreset> ColumnPresets { get; private set; } = [];

    /// <summary>The saved column arrangements, as the setups picker reads them.</summary>
    public ColumnSetups Setups => new(ColumnPresets);

    /// <summary>Every role a scope can score by, for the role pickers: its key is the scope's role id.</summary>
    public IReadOnlyList<PlayerColumns.RoleChoice> ScoreProfiles =>
        [.. _scopes.SelectMany(s => s.RoleChoices).DistinctBy(r => r.Id)];

    /// <summary>A scope's role-fit chip: its floor, when a role is chosen and the floor is above zero.</summary>
    public IReadOnlyList<ProfileFilterChip> FitTierChips(SearchScope scope) =>
        scope.Role is not null && scope.MinRoleFit > 0
            ? [new ProfileFilterChip(scope.RoleFitFilterKey, $"Role fit {scope.MinRoleFit}+", ProfileFilterTier.Shared)]
            : [];

    public async Task RefreshColumnPresetsAsync()
    {
        ColumnPresets = await _columnPresets.LoadAsync();
        RaiseChanged();
    }

    public bool HasColumnPreset(string name) =>
        ColumnPresets.Any(preset => ColumnPresetStore.Matches(preset.Name, name));

    /// <summary>True when the preset was saved. Re-reads the list regardless, so nothing that was listed as saved goes on showing as absent.</summary>
    public async Task<bool> SaveColumnPresetAsync(string name)
    {
        var saved = await _columnPresets.TrySaveAsync(name, SnapshotVisibility());
        // Refreshed even when the save failed, so the list matches what the store holds.
        await RefreshColumnPresetsAsync();
        return saved;
    }

    /// <summary>True when there was one to delete.</summary>
    public async Task<bool> DeleteColumnPresetAsync(string name)
    {
        var deleted = await _columnPresets.TryDeleteAsync(name);
        await RefreshColumnPresetsAsync();
        return deleted;
    }

    /// <summary>Shows a saved arrangement's columns and hides everything else, then saves the layout.</summary>
    public Task ApplyColumnPresetAsync(ColumnPreset preset)
    {
        // Columns the preset doesn't name fall back to their default visibility.
        ColumnVisibility.Clear();
        foreach (var (key, shown) in preset.Columns)
            ColumnVisibility[key] = shown;
        CheckColumns();
        // The applied preset also becomes the saved layout for the next open.
        return SaveColumnsAsync();
    }

    public IReadOnlyList<string> PositionOptions { get; } = AttributePositions.PositionNames.ToList();
    public IReadOnlyList<string> GenderOptions { get; } = ["Any", "Male", "Female"];
    public IReadOnlyList<string> NationOptions { get; private set; } = [AnyNation];
    public IReadOnlyList<string> TraitOptions { get; private set; } = [];

    public IReadOnlyList<PlayerColumn> AttributeFilterOptions =>
        PlayerColumns.Filterable.Where(c => Figures.FiltersPlayerProperty(c.Property)).ToList();
    public IReadOnlyList<PlayerColumn> ScoreFilterOptions =>
        PlayerColumns.ScoreFilterable(_positionColumns).Where(c => Figures.FiltersPlayerProperty(c.Property)).ToList();
    public IReadOnlyList<SkillBand> BandMinimums => SkillBands.Minimums;

    /// <summary>
    /// Loads the career the page is being shown over, but only unless it is already the career
    /// loaded - so revisiting this page, or returning from the shortlist page opened from it,
    /// finds the search exactly as it was left rather than rebuilt from nothing.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        var latest = await _careers.EnsureLoadedAsync();
        // A null career always goes through LoadAsync, which then shows the no-career status.
        if (latest is not null && latest.IsSameData(_loaded)) return;
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // The saved visibility has to be in place before RebuildColumns below builds the catalogue
        // against it; it is read only the first time.
        await RestoreColumnsAsync();
        var career = await _careers.EnsureLoadedAsync();
        // Available only when IsReady is true; no career counts as unavailable.
        IsDatabaseAvailable = career?.IsReady == true;
        SaveName = career?.SaveLabel ?? string.Empty;

        if (career is null || !IsDatabaseAvailable)
        {
            StatusLine = career?.Unavailable ?? "No career is selected.";
            ResultSummary = string.Empty;
            ResultDetail = string.Empty;
            return;
        }

        try
        {
            var context = await _gateway.SearchContextAsync(career.Key);
            StatusLine = $"{context.PlayerCount:N0} players in the database";
            HasProjection = context.HasProjection;
            _knowsLoadedLeagues = context.KnowsLoadedLeagues;
            // Turned off for a career without projections, so nothing filters on data it lacks.
            if (!HasProjection) UseProjectedAttributes = false;
            if (!string.IsNullOrWhiteSpace(context.SaveLabel))
                SaveName = context.SaveLabel;
            // Any missing column under the players.MeRoleFit prefix turns off match-engine role
            // fit for the whole career.
            HasMatchEngineRoleFit = !context.MissingColumns.Any(
                column => column.StartsWith("players.MeRoleFit", StringComparison.Ordinal));
            UnscoredRoleFitColumns = MatchEngineRoleFitColumns.UnscoredColumnsFor(context.RoleFitModel);
            // Only a model name starting with "FM27" counts; a null model gives false.
            HasFmRoleRating = context.RoleFitModel?.StartsWith("FM27", StringComparison.Ordinal) == true;
            // Tactics load before RebuildColumns, since the tactical fit columns carry the chosen
            // tactic's name.
            await LoadTacticsAsync(career.Key);
            RebuildColumns();

            // Nations with a blank name are dropped, and when two share a name the first id wins.
            _nationIdsByName = context.Nations
                .Where(n => !string.IsNullOrWhiteSpace(n.Name))
                .GroupBy(n => n.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
            NationOptions = [AnyNation, .. _nationIdsByName.Keys.Order(StringComparer.Ordinal)];
            // A nation filter this career has no such nation for falls back to Any.
            if (!_nationIdsByName.ContainsKey(NationFilter!))
                NationFilter = AnyNation;

            _traitBitsByName = (context.Traits ?? [])
                .GroupBy(t => t.Name, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Bit, StringComparer.Ordinal);
            TraitOptions = _traitBitsByName.Keys.Order(StringComparer.Ordinal).ToList();
            // Traits this career doesn't have are dropped from the current filter.
            TraitFilters = TraitFilters.Where(_traitBitsByName.ContainsKey).ToList();
        }
        catch (GatewayException exception)
        {
            // A failed load leaves _loaded as it was and runs no search.
            IsDatabaseAvailable = false;
            StatusLine = "The career could not be opened: " + exception.Message;
            return;
        }

        // Set only after everything above succeeded, so EnsureLoadedAsync keeps retrying a career
        // that failed to open.
        _loaded = career;
        // The shortlist's ids have to be in hand before a search reads them for InShortlistOnly.
        await _shortlist.EnsureLoadedAsync();
        await SearchAsync();
    }

    private Dictionary<string, int> _nationIdsByName = [];
    private Dictionary<string, int> _traitBitsByName = [];
    private bool _knowsLoadedLeagues;

    private CareerHandle? _loaded;

    private readonly GridPageCache<PlayerPage> _pages = new();

    public Task SearchAsync()
    {
        ResultSummary = string.Empty;
        ResultDetail = string.Empty;
        return Task.CompletedTask;
    }

    public async Task<(IReadOnlyList<PlayerRow> Players, int TotalCount)> LoadPageAsync(
        int skip, int take, string? sortColumn, bool descending, CancellationToken ct = default)
    {
        if (!IsDatabaseAvailable || _loaded is not { } career)
            return ([], 0);

        IsBusy = true;
        try
        {
            var filter = BuildFilter();
            // With no sort from the grid, the default column is used, descending.
            var (column, desc) = string.IsNullOrEmpty(sortColumn) ? (DefaultSortColumn, true) : (sortColumn, descending);
            var columns = RequestedColumns(column);
            var request = new PlayerSearchRequest(filter, [new SortSpec(column, desc)], skip, take, columns);
            // A page is reused only under a key built from the career and this whole request; any
            // change of filter, sort, paging or columns asks the gateway again.
            var key = GridPageCache<PlayerPage>.KeyFor(career, request);
            if (!_pages.TryGet(key, out var page))
            {
                page = await _gateway.SearchPlayersAsync(career.Key, request, ct);
                _pages.Add(key, page);
            }
            // What the in-flight search was run with and what a search now could supply aren't the
            // same thing until the next search runs; see _loadedColumns.
            _loadedColumns = new HashSet<string>(columns, StringComparer.Ordinal);

            // The summary names the primary position only, even when a second scope is open.
            ResultSummary = $"{page.TotalCount:N0} players match at {Position.DisplayName}";
            ResultDetail = UseProjectedAttributes && HasProjection
                ? "Attributes and scores are projected to where each player's development takes him, so only players with a stored projection match."
                : string.Empty;
            // checked makes an oversized total fail into the catch below rather than return a
            // wrapped count.
            return (page.Rows, checked((int)page.TotalCount));
        }
        catch (Exception exception)
        {
            // Every failure, cancellation included, is reported in the summary and gives an empty
            // page rather than throwing to the grid.
            ResultSummary = "Search failed: " + exception.Message;
            ResultDetail = string.Empty;
            return ([], 0);
        }
        finally
        {
            // Cleared on every path, failure included, so the busy state cannot stick.
            IsBusy = false;
        }
    }

    private string DefaultSortColumn =>
        DefaultSortOverride ?? MatchEngineScoreColumns.EffectiveCaNow(PositionKey);

    /// <summary>The grid's current sort, <c>null</c> when it has none - read when the search wants to carry the sort over to the charter rather than restart it on the default.</summary>
    public (string Column, bool Descending)? GridSort { get; set; }

    public async Task ResetAsync()
    {
        Search = string.Empty;
        QuickSearch = string.Empty;
        ClubSearch = string.Empty;
        HasNoClub = false;
        PositionFilters = [];
        NationFilter = AnyNation;
        GenderFilter = AnyGender;
        NewgenFilter = NewgenFilterOptions.Default;
        TraitFilters = [];
        WorstSquadFitRank = null;
        JoinLikelihoodBandFilters = [];
        WorkPermitFilters = [];
        MinAge = 0;
        MaxAge = OpenEndedAge;
        MinHeightCm = 0;
        MaxHeightCm = 0;
        MinCurrentAbility = 0;
        MaxCurrentAbility = 200;
        MinPotentialAbility = 0;
        MaxPotentialAbility = 200;
        MinWageGbpPerWeek = 0;
        MaxWageGbpPerWeek = 0;
        MinAskingPriceGbp = 0;
        MaxAskingPriceGbp = 0;
        MinCurrentReputation = 0;
        MaxCurrentReputation = OpenEndedReputation;
        MinWorldReputation = 0;
        MaxWorldReputation = OpenEndedReputation;
        InShortlistOnly = false;
        ChartSelection = null;
        UseProjectedAttributes = false;
        MinEffectiveCa = 0;
        IncludeRetrainable = false;
        // Scopes and their roles stay; only their floors go. Columns, chart axes and the tactic
        // are left as they are.
        foreach (var scope in _scopes) scope.MinRoleFit = 0;
        SkillBandMinimums.Clear();
        _dedicatedFilters.Clear();
        _identityFilters.Clear();
        AttributeFilters.Clear();
        // Also forgets held score filters.
        ClearScoreFilters();
        RaiseChanged();
        await SearchAsync();
    }

    public void RemoveAttributeFilter(AttributeFilterRow row)
    {
        AttributeFilters.Remove(row);
    }

    public void RemoveScoreFilter(ScoreFilterRow row) => ScoreFilters.Remove(row);

    /// <summary>The identity columns the Filters flyout's "Identity filters" checklist offers: all of them, less those the host hides and those the current figures don't filter on.</summary>
    public IReadOnlyList<PlayerColumn> IdentityFilterOptions
    {
        get
        {
            // Without hidden filters or non-cheat figures the full list is returned as it is.
            return HiddenIdentityFilters.Count == 0 && !IsNonCheat
                ? PlayerColumns.IdentityFilterable
                : [.. PlayerColumns.IdentityFilterable
                    .Where(c => !HiddenIdentityFilters.Contains(c.Property))
                    .Where(c => Figures.FiltersPlayerProperty(c.Property))];
        }
    }

    /// <summary>Identity attributes the host deliberately leaves out of the checklist.</summary>
    public IReadOnlySet<string> HiddenIdentityFilters { get; set; } = new HashSet<string>();

    private readonly HashSet<string> _identityFilters = new(StringComparer.Ordinal);

    /// <summary>
    /// Shown even with nothing typed or chosen, unlike <see cref="ActiveFilterCount"/>
    /// which counts values above - asking for a filter and having confidence in the
    /// one being asked for are different things.
    /// </summary>
    public int IdentityFilterCount => _identityFilters.Count;

    /// <summary>
    /// A row kept in the set still reports hidden while the format can't filter on its property.
    /// </summary>
    public bool IsIdentityFilterShown(string property) => _identityFilters.Contains(property)
        && Figures.FiltersPlayerProperty(property);

    public bool IsIdentityFilterShown(PlayerColumn column) => IsIdentityFilterShown(column.Property);

    public void ToggleIdentityFilter(PlayerColumn column)
    {
        // Hiding a row also clears its value; showing one sets none.
        if (_identityFilters.Remove(column.Property))
            ClearIdentityFilter(column.Property);
        else
            _identityFilters.Add(column.Property);
    }

    /// <summary>What <see cref="ToggleIdentityFilter"/> would have done, given the name rather than the column - for re-asking after a search's filters have been handed across.</summary>
    public void ShowIdentityFilter(string property) => _identityFilters.Add(property);

    public void ClearIdentityFilters()
    {
        // Values are cleared before the set is emptied, since the loop reads it.
        foreach (var filter in _identityFilters) ClearIdentityFilter(filter);
        _identityFilters.Clear();
    }

    private void ClearIdentityFilter(string property)
    {
        // An unknown property changes nothing.
        switch (property)
        {
            case nameof(PlayerRow.Name): Search = string.Empty; break;
            case nameof(PlayerRow.Club):
                ClubSearch = string.Empty;
                HasNoClub = false;
                break;
            case nameof(PlayerRow.PositionSummary): PositionFilters = []; break;
            case nameof(PlayerRow.Nation): NationFilter = AnyNation; break;
            case nameof(PlayerRow.Gender): GenderFilter = AnyGender; break;
            case nameof(PlayerRow.IsNewgen): NewgenFilter = NewgenFilterOptions.Default; break;
            case nameof(PlayerRow.Traits): TraitFilters = []; break;
            case nameof(PlayerRow.SquadFitRank): WorstSquadFitRank = null; break;
            case nameof(PlayerRow.JoinLikelihoodBand): JoinLikelihoodBandFilters = []; break;
            case nameof(PlayerRow.WorkPermitStatus): WorkPermitFilters = []; break;
            case nameof(PlayerRow.Age): MinAge = 0; MaxAge = OpenEndedAge; break;
            case nameof(PlayerRow.HeightCm): MinHeightCm = 0; MaxHeightCm = 0; break;
            case nameof(PlayerRow.CurrentAbility):
                MinCurrentAbility = 0; MaxCurrentAbility = 200; break;
            case nameof(PlayerRow.PotentialAbility):
                MinPotentialAbility = 0; MaxPotentialAbility = 200; break;
            case nameof(PlayerRow.WageGbpPerWeek): MinWageGbpPerWeek = 0; MaxWageGbpPerWeek = 0; break;
            case nameof(PlayerRow.AskingPriceGbp): MinAskingPriceGbp = 0; MaxAskingPriceGbp = 0; break;
            case nameof(PlayerRow.CurrentReputation):
                MinCurrentReputation = 0; MaxCurrentReputation = OpenEndedReputation; break;
            case nameof(PlayerRow.WorldReputation):
                MinWorldReputation = 0; MaxWorldReputation = OpenEndedReputation; break;
        }
    }

    public bool IsAttributeFiltered(PlayerColumn column) =>
        AttributeFilters.Any(row => row.Column.Property == column.Property);

    /// <summary>By the header's visibility key, not the property - a bare-expansion score column doesn't carry
    /// the key on its Property, and would then never show as carrying a filter.</summary>
    public bool IsScoreFiltered(PlayerColumn column) =>
        ScoreFilters.Any(row => row.Column.VisibilityKey == column.VisibilityKey);

    /// <summary>
    /// Re-clicking a filtered column removes its filter instead of stacking a
    /// contradictory second one underneath - the point of having the menu
    /// directly on the column rather than only in the Filters flyout.
    /// </summary>
    public void ToggleAttributeFilter(PlayerColumn column)
    {
        // RemoveAll returns how many rows went, so zero means there was none and one is added.
        if (AttributeFilters.RemoveAll(row => row.Column.Property == column.Property) == 0)
            AttributeFilters.Add(new AttributeFilterRow(column));
    }

    public void ToggleScoreFilter(PlayerColumn column)
    {
        if (ScoreFilters.RemoveAll(row => row.Column.VisibilityKey == column.VisibilityKey) == 0)
            ScoreFilters.Add(new ScoreFilterRow(column));
    }

    public void ClearAttributeFilters() => AttributeFilters.Clear();
    public void ClearScoreFilters()
    {
        ScoreFilters.Clear();
        _heldScoreFilters.Clear();
    }

    /// <summary>The score bounds set on a profile score that the current positions no longer have a column for: kept rather than deleted, so coming back to that position keeps what was set against it.</summary>
    private readonly List<PlayerSearchRowSnapshot> _heldScoreFilters = [];
    public IReadOnlyList<PlayerSearchRowSnapshot> HeldScoreFilters => _heldScoreFilters;

    /// <summary>The option with this score's key, else - on another position, or none - the profile score with its own stem at that one, so a score filter carries across the change without being lost. Null when there is none.</summary>
    private PlayerColumn? ScoreFilterColumn(string key, IReadOnlyDictionary<string, PlayerColumn> options)
    {
        if (options.TryGetValue(key, out var column)) return column;
        // The fallback applies only with profile scores on; positions are de-duplicated so two
        // scopes at one position count once.
        return ShowsProfileScores
            && PlayerColumns.ProfileScoreKeyFor(key, _scopes.Select(s => s.PositionKey).Distinct(StringComparer.Ordinal).ToList()) is { } other
            ? options.GetValueOrDefault(other) : null;
    }

    /// <remarks>One snapshot per key: <see cref="HeldScoreFilters"/> has to stay a usable answer to "what was held?" rather than a history of it.</remarks>
    private void HoldScoreFilter(PlayerSearchRowSnapshot row)
    {
        _heldScoreFilters.RemoveAll(r => r.Key == row.Key);
        _heldScoreFilters.Add(row);
    }

    /// <summary>Rebinds whichever held score filters the now-available options cover, at their held bounds; the rest stay held.</summary>
    private void PlaceHeldScoreFilters(IReadOnlyDictionary<string, PlayerColumn> options)
    {
        for (var i = 0; i < _heldScoreFilters.Count; i++)
        {
            var held = _heldScoreFilters[i];
            if (!options.TryGetValue(held.Key, out var column)) continue;
            // The decrement keeps the index on the next entry after the removal.
            _heldScoreFilters.RemoveAt(i--);
            // A held row is dropped even when a live row already has its key; the live row's
            // bounds win.
            if (ScoreFilters.All(r => r.Column.VisibilityKey != held.Key))
                ScoreFilters.Add(new ScoreFilterRow(column) { Min = held.Min, Max = held.Max });
        }
    }

    public const string EffectiveCaFilterKey = "effectiveCa";
    public const string RoleFitFilterKey = "roleFit";
    public const string ShortlistFilterKey = "inShortlist";
    public const string SkillFilterKeyPrefix = "skill:";

    private readonly HashSet<string> _dedicatedFilters = new(StringComparer.Ordinal);

    /// <summary>
    /// Which filters are in the Filters flyout's list and narrowing the search,
    /// rather than only available to add one. These don't all live in the same
    /// place - a ScoreFilterRow and an AttributeFilterRow are both per tick, but
    /// a skill band minimum holds one value for the whole list - which is why this
    /// works off the filter's own key instead of off whatever list it happens to
    /// be stored in.
    /// </summary>
    public IReadOnlyList<DedicatedFilterChoice> DedicatedFilterChoices
    {
        get
        {
            // Locked scores offer only the shortlist filter, since every other choice depends on
            // position scores.
            if (ScoresLocked)
                return [new(ShortlistFilterKey, "In current shortlist",
                    "Only players on the current shortlist - the list the grid's + buttons add to.", false)];

            var at = Position.DisplayName;
            var all = new List<DedicatedFilterChoice>();
            if (!IsNonCheat)
                all.Add(new(EffectiveCaFilterKey, "Min effective CA",
                    "The lowest effective CA at " + at + " to show, optionally counting players who would reach it once retrained.", true));
            // One per DISTINCT role, not per slot: two columns' worth of the same players would be one threshold repeated.
            var scoped = _scopes.Where(s => s.Role is not null).DistinctBy(s => s.Role!.Id).ToList();
            foreach (var scope in scoped)
            {
                var role = scope.Role!;
                // With one roled scope the label names just the role; with several, each uses the
                // choice's own display name to tell them apart.
                var suffix = scoped.Count > 1 ? role.DisplayName : role.Role.DisplayName;
                if (scope.PositionKey != PositionKey) suffix += " at " + scope.Position.DisplayName;
                all.Add(new(scope.RoleFitFilterKey, "Min role fit: " + suffix,
                    "The lowest role fit, out of 20, for " + role.DisplayName + ".", true));
            }
            if (HasSkills)
                all.AddRange(Skills.Select(skill => new DedicatedFilterChoice(
                    SkillFilterKeyPrefix + skill.Key, SkillDisplayName(skill) + " band",
                    $"The lowest {SkillDisplayName(skill)} band for his level at {at}.", true)));
            all.Add(new(ShortlistFilterKey, "In current shortlist",
                "Only players on the current shortlist - the list the grid's + buttons add to.", false));
            return all;
        }
    }

    public static string SkillDisplayName(MatchEngineSkillDescription skill) =>
        skill.DisplayName.StartsWith("ME ", StringComparison.Ordinal)
            ? skill.DisplayName[3..]
            : skill.DisplayName;

    /// <summary>
    /// A filter shows while its key is listed or while it still holds a value, so a value set
    /// elsewhere, such as from a snapshot, still brings its row up. Effective CA never shows under
    /// non-cheat figures, nor skill rows for goalkeepers.
    /// </summary>
    public bool IsDedicatedFilterShown(string key) => key switch
    {
        EffectiveCaFilterKey => !IsNonCheat && (_dedicatedFilters.Contains(key) || MinEffectiveCa > 0 || IncludeRetrainable),
        _ when key.StartsWith(RoleFitFilterKey, StringComparison.Ordinal)
            => ScopeOfFilter(key) is { Role: not null } scoped && (_dedicatedFilters.Contains(key) || scoped.MinRoleFit > 0),
        ShortlistFilterKey => InShortlistOnly,
        _ when key.StartsWith(SkillFilterKeyPrefix, StringComparison.Ordinal)
            => HasSkills && (_dedicatedFilters.Contains(key) || SkillBandMinimums.ContainsKey(key[SkillFilterKeyPrefix.Length..])),
        _ => false,
    };

    /// <summary>Showing a filter that isn't currently narrowing anything opens its resting state (the lowest band, zero role fit) - it doesn't yet take
    /// any effect, which is the point: you can leave it as a reminder without it clipping the search.</summary>
    public void ToggleDedicatedFilter(string key)
    {
        if (!IsDedicatedFilterShown(key))
        {
            _dedicatedFilters.Add(key);
            // Unlike the others, the shortlist filter has no resting state: showing it turns it
            // on.
            if (key == ShortlistFilterKey) InShortlistOnly = true;
            return;
        }
        // Hiding also resets the value, so a hidden filter never narrows the search.
        _dedicatedFilters.Remove(key);
        switch (key)
        {
            case EffectiveCaFilterKey:
                MinEffectiveCa = 0;
                IncludeRetrainable = false;
                break;
            case var roleFit when roleFit.StartsWith(RoleFitFilterKey, StringComparison.Ordinal):
                if (ScopeOfFilter(roleFit) is { } scoped) scoped.MinRoleFit = 0;
                break;
            case ShortlistFilterKey:
                InShortlistOnly = false;
                break;
            default:
                // Any other key is treated as a skill key and loses its band.
                SkillBandMinimums.Remove(key[SkillFilterKeyPrefix.Length..]);
                break;
        }
    }

    /// <summary>Every filter, shown or not - the filters flyout's "Clear all". Wider
    /// than what the grid's own Filter chip covers, which is what the search page adds
    /// on top of this afterwards.</summary>
    public void ClearAllFilters()
    {
        ClearIdentityFilters();
        ClearAttributeFilters();
        ClearScoreFilters();
        // Listed first because toggling changes what is shown while the loop runs; toggling a
        // shown filter off resets its value.
        foreach (var choice in DedicatedFilterChoices.Where(c => IsDedicatedFilterShown(c.Key)).ToList())
            ToggleDedicatedFilter(choice.Key);
        // Then keys never shown, such as one left for a removed scope, are cleared too.
        _dedicatedFilters.Clear();
    }

    /// <summary>
    /// Counts rows in the flyout, unset ones included, unlike ActiveFilterCount.
    /// </summary>
    public int ShownFilterCount =>
        IdentityFilterCount + AttributeFilters.Count + ScoreFilters.Count
        + DedicatedFilterChoices.Count(c => IsDedicatedFilterShown(c.Key));

    private ValueRange AgeRange()
    {
        int? upper = MaxAge is > 0 and < OpenEndedAge ? MaxAge : null;
        // A range with only an upper age still sends a minimum of 1. Example: MinAge 0 and MaxAge
        // 23 send 1..23; a MaxAge of 0, or of OpenEndedAge and above, sends no upper bound; both
        // unset send an empty range.
        return MinAge <= 0 && upper is null ? new ValueRange() : new ValueRange(Math.Max(1, MinAge), upper);
    }

    /// <summary>The unique ids the search currently lets through: one request to count them, then one
    /// for all of them.</summary>
    public async Task<IReadOnlyList<long>> ReadMatchingIdsAsync(CancellationToken ct = default)
    {
        if (!IsDatabaseAvailable || _loaded is not { } career)
            return [];
        var filter = BuildFilter();
        // A one-row request only to learn the total; the second request asks for exactly that many
        // rows. No sort is sent, so the ids come back in whatever order the gateway gives them.
        var counted = await _gateway.SearchPlayersAsync(career.Key, new PlayerSearchRequest(filter, [], 0, Take: 1, [nameof(PlayerRow.UniqueId)]), ct);
        // Zero matches skip the second request.
        if (counted.TotalCount == 0) return [];
        var page = await _gateway.SearchPlayersAsync(career.Key, new PlayerSearchRequest(
            filter, [], 0, checked((int)counted.TotalCount), [nameof(PlayerRow.UniqueId)]), ct);
        return [.. page.Rows.Select(r => r.UniqueId)];
    }

    public async Task<long> CountMatchesAsync(CancellationToken ct = default)
    {
        if (!IsDatabaseAvailable || _loaded is not { } career)
            return 0;
        var request = new PlayerSearchRequest(BuildFilter(), [], 0, 1, [nameof(PlayerRow.UniqueId)]);
        return (await _gateway.SearchPlayersAsync(career.Key, request, ct)).TotalCount;
    }

    public PlayerFilter BuildFilter()
    {
        // Zero on a minimum or maximum means that bound is off; CA and PA maxima of 200 and
        // reputation maxima of OpenEndedReputation count as off too, so a slider left at its end
        // never clips anyone.
        var filter = new PlayerFilter
        {
            UseProjectedAttributes = UseProjectedAttributes && HasProjection,
            Search = string.IsNullOrWhiteSpace(Search) ? null : Search,
            NameOrClub = string.IsNullOrWhiteSpace(QuickSearch) ? null : QuickSearch,
            Club = HasNoClub || string.IsNullOrWhiteSpace(ClubSearch) ? null : ClubSearch,
            HasNoClub = HasNoClub,
            Age = AgeRange(),
            Height = new ValueRange(
                MinHeightCm > 0 ? MinHeightCm : null,
                MaxHeightCm > 0 ? MaxHeightCm : null),
            CurrentAbility = new ValueRange(MinCurrentAbility > 0 ? MinCurrentAbility : null,
                MaxCurrentAbility is > 0 and < 200 ? MaxCurrentAbility : null),
            PotentialAbility = new ValueRange(MinPotentialAbility > 0 ? MinPotentialAbility : null,
                MaxPotentialAbility is > 0 and < 200 ? MaxPotentialAbility : null),
            Wage = new ValueRange(MinWageGbpPerWeek > 0 ? MinWageGbpPerWeek : null,
                MaxWageGbpPerWeek > 0 ? MaxWageGbpPerWeek : null),
            AskingPrice = new ValueRange(MinAskingPriceGbp > 0 ? MinAskingPriceGbp : null,
                MaxAskingPriceGbp > 0 ? MaxAskingPriceGbp : null),
            CurrentReputation = new ValueRange(MinCurrentReputation > 0 ? MinCurrentReputation : null,
                MaxCurrentReputation is > 0 and < OpenEndedReputation ? MaxCurrentReputation : null),
            WorldReputation = new ValueRange(MinWorldReputation > 0 ? MinWorldReputation : null,
                MaxWorldReputation is > 0 and < OpenEndedReputation ? MaxWorldReputation : null),
        };
        // Only players with a raw score at the primary position are searched, whatever else is
        // set.
        filter.NotNullColumns.Add(MatchEngineScoreColumns.Raw(PositionKey));
        filter.TacticalFit = TacticalFit;
        filter.PairAverage = PairAverage;

        // Under non-cheat figures no effective CA floor is ever sent, even when one is stored.
        if (MinEffectiveCa > 0 && !IsNonCheat)
        {
            // Without retraining a player's effective CA stands, so the existing range filter
            // does exactly this - IncludeRetrainable swaps it for whether either his present
            // or his best potential answer is at or above the bar.
            var caColumn = MatchEngineScoreColumns.EffectiveCa(PositionKey);
            var nowColumn = MatchEngineScoreColumns.EffectiveCaNow(PositionKey);
            if (IncludeRetrainable)
            {
                // Both columns go into AnyColumnMinimums rather than into ranges, so a player
                // whose now column or whose EffectiveCa column reaches the bar is kept. Example:
                // with a floor of 120, a player at 110 now and 125 on the EffectiveCa column stays
                // in.
                filter.AnyColumnMinimums[nowColumn] = MinEffectiveCa;
                filter.AnyColumnMinimums[caColumn] = MinEffectiveCa;
            }
            else filter.AttributeRanges[nowColumn] = new ValueRange(MinEffectiveCa);
        }
        // One range on each role's own column; every scope with a role and a floor contributes.
        foreach (var scope in _scopes)
        {
            if (scope.Role is not { } role || scope.MinRoleFit <= 0) continue;
            var column = PlayerColumns.RoleFitColumn(role, HasMatchEngineRoleFit, UnscoredRoleFitColumns).Property;
            var floor = new ValueRange(PlayerColumns.RoleFitMinimumOnColumn(role, HasMatchEngineRoleFit, scope.MinRoleFit, UnscoredRoleFitColumns));
            // Two scopes that resolve to the same role-fit column have their floors intersected,
            // so the higher floor holds. Example: floors of 12 and 15 on one column give 15..open.
            filter.AttributeRanges[column] = filter.AttributeRanges.TryGetValue(column, out var existing)
                ? Intersect(existing, floor) : floor;
        }
        // A goalkeeper search sends no skill bands; they stay in SkillBandMinimums and apply again
        // once the position changes.
        if (HasSkills)
            foreach (var (skill, band) in SkillBandMinimums)
                filter.AttributeRanges[MatchEngineSkillScoreColumns.SurplusPercentile(skill, PositionKey)] = new ValueRange(SkillBands.Floor(band));

        // The shortlist's ids are copied when the filter is built, so a filter built earlier does
        // not follow later shortlist changes.
        if (InShortlistOnly)
            filter.UniqueIds = [.. _shortlist.CurrentPlayerIds];
        // A chart selection narrows the shortlist rather than replacing it: only ids in both
        // survive. Example: shortlist {1, 2, 3} and selection {2, 4} leave {2}.
        if (ChartSelection is { } chartUris)
            filter.UniqueIds = filter.UniqueIds is { } restricted
                ? [.. restricted.Intersect(chartUris)] : [.. chartUris];
        if (_knowsLoadedLeagues)
            filter.IsInLoadedLeague = true;

        // "Any" has no code in the table, so it leaves gender unfiltered.
        if (GenderCodesByName.TryGetValue(GenderFilter!, out var gender))
            filter.Gender = gender;

        filter.IsNewgen = NewgenFilterOptions.ToFilter(NewgenFilter);

        // Each ticked position asks for at least ListedFamiliarity on its column; names not in the
        // table are skipped.
        foreach (var position in PositionFilters)
        {
            if (PositionColumnsByName.TryGetValue(position, out var column))
                filter.AnyPositions[column] = ListedFamiliarity;
        }
        // "Any", or a nation this career lacks, matches no id, so no nation filter is sent.
        if (_nationIdsByName.TryGetValue(NationFilter!, out var nationId))
            filter.NationId = nationId;
        foreach (var trait in TraitFilters)
        {
            // Trait names with no bit in this career are skipped.
            if (_traitBitsByName.TryGetValue(trait, out var bit))
                filter.RequiredTraitBits.Add(bit);
        }

        filter.MaxSquadFitRank = WorstSquadFitRank;
        filter.JoinLikelihoodBands.AddRange(JoinLikelihoodBandFilters);
        filter.JoinLikelihoodKind = JoinInterestKind;
        filter.WorkPermitStatuses.AddRange(WorkPermitFilters);

        // An attribute row replaces any range already on its property; score rows below intersect
        // with theirs instead.
        foreach (var row in AttributeFilters.Where(r => r.IsSet))
            filter.AttributeRanges[row.Column.Property] = new ValueRange(row.Min, row.Max);
        // Intersected so a score row and a dedicated filter on the same property both keep
        // narrowing; neither undoes the other.
        foreach (var row in ScoreFilters.Where(r => r.IsSet))
        {
            var extra = new ValueRange(row.Min, row.Max);
            filter.AttributeRanges[row.Column.Property] = filter.AttributeRanges.TryGetValue(row.Column.Property, out var existing)
                ? Intersect(existing, extra)
                : extra;
        }

        // The host's constraint runs after every filter from this page and before the non-cheat
        // pass, so any attribute range or CA/PA band it sets on a figure the format hides is
        // stripped again below.
        FilterConstraint?.Invoke(filter);

        // Non-cheat figures: only scouted players, and no filter on anything those figures don't show.
        if (IsNonCheat)
        {
            filter.ScoutedOnly = true;
            // Cleared here as well as in ClearNonCheatFilters, since a restored snapshot or the
            // constraint above can still set these bands.
            filter.CurrentAbility = default;
            filter.PotentialAbility = default;
            foreach (var key in filter.AttributeRanges.Keys.Where(k => !Figures.FiltersPlayerProperty(k)).ToList())
                filter.AttributeRanges.Remove(key);
        }

        return filter;
    }

    private static ValueRange Intersect(ValueRange a, ValueRange b)
    {
        // Both bounds tighten: the larger minimum and the smaller maximum win, and a missing bound
        // takes the other's. Example: 10..open with 12..18 gives 12..18.
        int? min = a.Min is { } am && b.Min is { } bm ? Math.Max(am, bm) : a.Min ?? b.Min;
        int? max = a.Max is { } ax && b.Max is { } bx ? Math.Min(ax, bx) : a.Max ?? b.Max;
        return new ValueRange(min, max);
    }

    /// <summary>
    /// Captures every filter control's current value for restoring on a departing page.
    /// </summary>
    public PlayerSearchSnapshot TakeSnapshot() => new()
    {
        Search = Search,
        ClubSearch = ClubSearch,
        HasNoClub = HasNoClub,
        PositionFilters = [.. PositionFilters],
        NationFilter = NationFilter,
        GenderFilter = GenderFilter,
        TraitFilters = [.. TraitFilters],
        WorstSquadFitRank = WorstSquadFitRank,
        JoinLikelihoodBandFilters = [.. JoinLikelihoodBandFilters],
        JoinInterestKind = JoinInterestKind,
        WorkPermitFilters = [.. WorkPermitFilters],
        MinAge = MinAge,
        MaxAge = MaxAge,
        MinHeightCm = MinHeightCm,
        MaxHeightCm = MaxHeightCm,
        MinCurrentAbility = MinCurrentAbility,
        MaxCurrentAbility = MaxCurrentAbility,
        MinPotentialAbility = MinPotentialAbility,
        MaxPotentialAbility = MaxPotentialAbility,
        MinWageGbpPerWeek = MinWageGbpPerWeek,
        MaxWageGbpPerWeek = MaxWageGbpPerWeek,
        MinAskingPriceGbp = MinAskingPriceGbp,
        MaxAskingPriceGbp = MaxAskingPriceGbp,
        MinCurrentReputation = MinCurrentReputation,
        MaxCurrentReputation = MaxCurrentReputation,
        MinWorldReputation = MinWorldReputation,
        MaxWorldReputation = MaxWorldReputation,
        UseProjectedAttributes = UseProjectedAttributes,
        MinEffectiveCa = MinEffectiveCa,
        IncludeRetrainable = IncludeRetrainable,
        SkillBandMinimums = new Dictionary<string, SkillBand>(SkillBandMinimums, StringComparer.Ordinal),
        DedicatedFilters = [.. _dedicatedFilters.Order(StringComparer.Ordinal)],
        IdentityFilters = [.. _identityFilters.Order(StringComparer.Ordinal)],
        AttributeFilters = [.. AttributeFilters.Select(r => new PlayerSearchRowSnapshot(r.Column.VisibilityKey, r.Min, r.Max))],
        // The held filters too, when the score they were set against is out of reach and wouldn't otherwise be carried over at all.
        ScoreFilters = [.. ScoreFilters.Select(r => new PlayerSearchRowSnapshot(r.Column.VisibilityKey, r.Min, r.Max))
            .Concat(_heldScoreFilters.Where(h => ScoreFilters.All(r => r.Column.VisibilityKey != h.Key)))],
        Scopes = [.. _scopes.Select(s => new PlayerSearchScopeSnapshot(s.PositionKey, s.RoleId, s.MinRoleFit))],
    };

    private void RestoreScopes(List<PlayerSearchScopeSnapshot> scopes)
    {
        // Added scopes go first so the saved list rebuilds from the primary alone; entries past
        // MaxScopes are ignored.
        foreach (var scope in AddedScopes.ToList()) RemoveScope(scope);
        for (var i = 0; i < Math.Min(scopes.Count, MaxScopes); i++)
        {
            var saved = scopes[i];
            // Entry 0 restores into the primary, each later one into a freshly added scope.
            var scope = i == 0 ? Primary : AddScope()!;
            // An old save naming a position the loaded database has no selector row
            // for is left at the database's default instead, like a pre-roles save.
            if (scope is null || PositionChoices.All(p => p.Key != saved.PositionKey)) continue;
            // Position before role, since a scope's role choices come from its position.
            SetScopePosition(scope, saved.PositionKey);
            SetScopeRoleId(scope, saved.RoleId);
            // Locked scores restore no role-fit floor.
            scope.MinRoleFit = ScoresLocked ? 0 : saved.MinRoleFit;
        }
    }

    /// <summary>Set while <see cref="RestoreSnapshot"/> runs: the filters are restored without a reload.</summary>
    private bool _restoringSnapshot;

    /// <summary>
    /// Applies a snapshot to every filter control of a search already loaded, without running the
    /// search again: the caller counts or reads the matches itself.
    /// </summary>
    public void RestoreSnapshot(PlayerSearchSnapshot snapshot)
    {
        _restoringSnapshot = true;
        try
        {
            // Without the reload RestoreAsync has nothing to wait for, so it has finished here.
            RestoreAsync(snapshot).GetAwaiter().GetResult();
        }
        finally
        {
            _restoringSnapshot = false;
        }
    }

    /// <summary>
    /// Applies a snapshot previously taken by <see cref="TakeSnapshot"/> to every filter
    /// control, then re-runs the search so the results match the restored filters.
    /// </summary>
    public async Task RestoreAsync(PlayerSearchSnapshot snapshot)
    {
        Search = snapshot.Search;
        ClubSearch = snapshot.ClubSearch;
        HasNoClub = snapshot.HasNoClub;
        PositionFilters = [.. snapshot.PositionFilters];
        NationFilter = snapshot.NationFilter;
        GenderFilter = snapshot.GenderFilter;
        TraitFilters = [.. snapshot.TraitFilters];
        WorstSquadFitRank = snapshot.WorstSquadFitRank;
        JoinLikelihoodBandFilters = [.. snapshot.JoinLikelihoodBandFilters];
        JoinInterestKind = snapshot.JoinInterestKind;
        WorkPermitFilters = [.. snapshot.WorkPermitFilters];
        MinAge = snapshot.MinAge;
        MaxAge = snapshot.MaxAge;
        MinHeightCm = snapshot.MinHeightCm;
        MaxHeightCm = snapshot.MaxHeightCm;
        MinCurrentAbility = snapshot.MinCurrentAbility;
        MaxCurrentAbility = snapshot.MaxCurrentAbility;
        MinPotentialAbility = snapshot.MinPotentialAbility;
        MaxPotentialAbility = snapshot.MaxPotentialAbility;
        MinWageGbpPerWeek = snapshot.MinWageGbpPerWeek;
        MaxWageGbpPerWeek = snapshot.MaxWageGbpPerWeek;
        MinAskingPriceGbp = snapshot.MinAskingPriceGbp;
        MaxAskingPriceGbp = snapshot.MaxAskingPriceGbp;
        MinCurrentReputation = snapshot.MinCurrentReputation;
        MaxCurrentReputation = snapshot.MaxCurrentReputation;
        MinWorldReputation = snapshot.MinWorldReputation;
        MaxWorldReputation = snapshot.MaxWorldReputation;
        // Projection is restored only if the previous load had one; LoadAsync below turns it off
        // again for a career without.
        if (HasProjection) UseProjectedAttributes = snapshot.UseProjectedAttributes;
        MinEffectiveCa = snapshot.MinEffectiveCa;
        IncludeRetrainable = snapshot.IncludeRetrainable;
        SkillBandMinimums.Clear();
        foreach (var (key, band) in snapshot.SkillBandMinimums)
            SkillBandMinimums[key] = band;
        _dedicatedFilters.Clear();
        foreach (var key in snapshot.DedicatedFilters)
            _dedicatedFilters.Add(key);

        AttributeFilters.Clear();
        foreach (var saved in snapshot.AttributeFilters)
        {
            // Attribute rows whose column the current figures can't filter on are dropped.
            var column = AttributeFilterOptions.FirstOrDefault(c => c.VisibilityKey == saved.Key);
            if (column is not null)
                AttributeFilters.Add(new AttributeFilterRow(column) { Min = saved.Min, Max = saved.Max });
        }

        ScoreFilters.Clear();
        _heldScoreFilters.Clear();
        // Score rows are matched against the columns present before the career and scopes below
        // are reloaded; a saved row with no match now is dropped, not held.
        var options = ScoreFilterOptions.ToDictionary(c => c.VisibilityKey, StringComparer.Ordinal);
        foreach (var saved in snapshot.ScoreFilters)
            if (ScoreFilterColumn(saved.Key, options) is { } column)
                ScoreFilters.Add(new ScoreFilterRow(column) { Min = saved.Min, Max = saved.Max });

        // With locked scores the shortlist flag and skill bands survive only as held rows, a
        // band's numeric value in Min, and every score-based filter is zeroed.
        if (ScoresLocked)
        {
            HoldScoreFilter(new PlayerSearchRowSnapshot("inShortlist", 0, InShortlistOnly ? 1 : 0));
            foreach (var (key, band) in snapshot.SkillBandMinimums.ToList())
                HoldScoreFilter(new PlayerSearchRowSnapshot(SkillFilterKeyPrefix + key, (int)band, 0));
            SkillBandMinimums.Clear();
            MinRoleFit = 0;
            foreach (var scope in _scopes) scope.MinRoleFit = 0;
            MinEffectiveCa = 0;
            IncludeRetrainable = false;
            ChartSelection = null;
            InShortlistOnly = false;
        }

        // The career loads, rebuilding columns, before the scopes are restored, so scope changes
        // rebuild against this career's positions and rebind or hold score rows.
        if (!_restoringSnapshot) await LoadAsync();
        RestoreScopes(snapshot.Scopes);

        // Identity rows come back last, limited to those the host offers.
        _identityFilters.Clear();
        foreach (var property in snapshot.IdentityFilters.Where(IsOfferedIdentityFilter))
        {
            // Locked scores skip the gender and shortlist rows.
            if (ScoresLocked && property == nameof(PlayerRow.Gender)) continue;
            if (ScoresLocked && property == nameof(PlayerRow.IsInShortlist)) continue;
            _identityFilters.Add(property);
        }
    }

    /// <summary>
    /// Built once from the static catalogue, keyed by the name the position filter shows.
    /// </summary>
    private static readonly Dictionary<string, string> PositionColumnsByName = PlayerColumns.All
        .Where(c => c.Group == PlayerColumnGroup.Positions)
        .ToDictionary(c => c.Name, c => c.Property, StringComparer.Ordinal);

    /// <summary>
    /// Names not here, "Any" included, leave gender unfiltered.
    /// </summary>
    private static readonly Dictionary<string, int> GenderCodesByName = new(StringComparer.Ordinal)
    {
        ["Male"] = 1,
        ["Female"] = 2,
    };

    /// <summary>
    /// Only the host's hidden list decides here, not the current figures.
    /// </summary>
    private bool IsOfferedIdentityFilter(string property) => !HiddenIdentityFilters.Contains(property);
}
