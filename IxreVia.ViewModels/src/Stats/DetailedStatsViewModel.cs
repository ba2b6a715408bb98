using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Players;
using IxreVia.ViewModels.Charts;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Settings;

namespace IxreVia.ViewModels.Stats;

/// <summary>
/// Season-by-season player statistics: per-season totals joined back to the player, searched in the engine
/// and paged out one window at a time.
///
/// The numbers themselves are read from the career the user has selected. FM keeps no combined history
/// of its own, so the table is empty until the user imports each season in turn — the empty state says
/// so, rather than a page that reads as though nothing had ever played.
///
/// FM keeps those numbers only while the season stays live. Once it rolls over it discards the detailed
/// layer, so a season that was never captured is not merely missing from the table but gone. Capture
/// each season as it is played.
/// </summary>
public sealed partial class DetailedStatsViewModel : PageViewModel, IBubbleChartSource
{
    /// <summary>
    /// Rows handed across the boundary in one call.
    /// </summary>
    public const int PageSize = 100;

    /// <summary>
    /// The picker entry that stands for every captured season combined. It is not a season: selecting
    /// it clears the other selected seasons.
    /// </summary>
    public const string AllSeasonsAverage = "All seasons (combined)";

    /// <summary>The nation filter's "no restriction" entry — the initial and the cleared value.</summary>
    private const string AnyNation = "Any";

    /// <summary>The season-scope filter's default — the season total only.</summary>
    private const string SeasonTotalScope = "Season total";

    /// <summary>The scope filter's other entry — every stored row, whatever its scope.</summary>
    private const string EveryScope = "Every stored row";

    /// <summary>The age ceiling that leaves the age range open-ended.</summary>
    private const int OpenEndedAge = 100;

    private readonly ICareerGateway _gateway;
    private readonly ICareerContext _careers;
    private readonly SeasonStatColumnLayoutStore _columnLayout;
    private readonly IShortlistContext _shortlist;
    private bool _columnsRestored;

    /// <summary>The career the box was loaded against. <see cref="EnsureLoadedAsync"/> re-reads only
    /// when the selection has moved, so switching back to the tab keeps the search already on screen.</summary>
    private CareerHandle? _loaded;

    /// <summary>A small cache of fetched pages, so asking again for a page of the same search does not
    /// re-query the engine.</summary>
    private readonly GridPageCache<SeasonStatsPage> _pages = new(16);

    /// <summary>The seasons the loaded career has captured.</summary>
    private IReadOnlyList<string> _capturedSeasons = [];

    /// <summary>
    /// Visibility is seeded from every field's default. A saved layout later overlays only the
    /// names it still shares with SeasonStatFields.All.
    /// </summary>
    public DetailedStatsViewModel(ICareerGateway gateway, ICareerContext careers, SeasonStatColumnLayoutStore columnLayout, IShortlistContext shortlist)
    {
        _gateway = gateway;
        _careers = careers;
        _columnLayout = columnLayout;
        _shortlist = shortlist;
        ColumnVisibility = SeasonStatFields.All.ToDictionary(f => f.Name, f => f.VisibleByDefault, StringComparer.Ordinal);
    }

    /// <summary>Player name, case-insensitive substring.</summary>
    public string Search { get; set; } = string.Empty;

    /// <summary>Club name filter; empty for none.</summary>
    public string ClubSearch { get; set; } = string.Empty;

    /// <summary>Restrict to one nation. <see cref="AnyNation"/> clears it.</summary>
    public string NationFilter { get; set; } = AnyNation;

    /// <summary>Which players to show by whether the game generated them; "All players" shows everyone.</summary>
    public string NewgenFilter { get; set; } = "All players";

    /// <summary>The entries the newgen picker offers.</summary>
    public IReadOnlyList<string> NewgenOptions
    {
        get
        {
            return NewgenFilterOptions.Options;
        }
    }

    /// <summary>The nation picker's entries — "Any" and each nation in the career, in ordinal order.
    /// Only "Any" until a career is read.</summary>
    public IReadOnlyList<string> NationOptions { get; private set; } = [AnyNation];

    /// <summary>The nation name → id it restricts on.</summary>
    private Dictionary<string, int> _nationIdsByName = new(StringComparer.Ordinal);

    /// <summary>The leagues the picker offers — selected into <see cref="SelectedLeagueIds"/>.</summary>
    public IReadOnlyList<LeagueChoice> LeagueOptions { get; private set; } = [];

    /// <summary>The division ids the search is restricted to; empty for every league.</summary>
    public IEnumerable<int> SelectedLeagueIds { get; set; } = [];

    /// <summary>Players must have appeared in at least this many of the selected seasons.</summary>
    public int MinSeasons { get; private set; } = 1;

    /// <summary>Age range, inclusive; a ceiling of <see cref="AgeCeiling"/> / 0 is open-ended.</summary>
    public int MinAge { get; set; }

    /// <summary>The top of the age range — see <see cref="MinAge"/>.</summary>
    public int MaxAge { get; set; } = OpenEndedAge;

    /// <summary>The oldest age the filter will take — the open-ended state.</summary>
    public int AgeCeiling
    {
        get
        {
            return OpenEndedAge;
        }
    }

    /// <summary>A weekly wage band in £, inclusive; 0 / 0 is open-ended either side.</summary>
    public int MinWageGbpPerWeek { get; set; }

    /// <summary>The top of the weekly wage band in £ — see <see cref="MinWageGbpPerWeek"/>.</summary>
    public int MaxWageGbpPerWeek { get; set; }

    /// <summary>Restrict candidates to players already on the user's own career shortlist.</summary>
    public bool InShortlistOnly { get; set; }

    /// <summary>Restricts the stat search to these players — a selection from the bubble chart —
    /// intersected with the shortlist flag when both are on. Null when no selection is active; cleared
    /// back to null with <see cref="ClearChartSelection"/>.</summary>
    public IReadOnlyCollection<long>? ChartSelection { get; private set; }

    /// <summary>Sets <see cref="ChartSelection"/> to the given database Unique Ids.</summary>
    /// <param name="uniqueIds">The database ids to set.</param>
    public void SelectFromChart(IEnumerable<long> uniqueIds)
    {
        // A distinct snapshot, so the caller's sequence can change afterwards without affecting
        // the filter. An empty selection is still non-null and counts as active.
        ChartSelection = uniqueIds.Distinct().ToArray();
    }

    /// <summary>Clears the chart selection so that statistic searches match everyone.</summary>
    public void ClearChartSelection()
    {
        ChartSelection = null;
    }

    /// <summary>The line describing the loaded career, or why none is loaded.</summary>
    [ObservableProperty]
    public partial string StatusLine { get; private set; } = string.Empty;

    /// <summary>
    /// The one-line match count, a query failure, or the no-captured-seasons explanation.
    /// </summary>
    [ObservableProperty]
    public partial string ResultSummary { get; private set; } = string.Empty;

    /// <summary>The most recent search's account of itself, shown above the table so the list is always
    /// explained — what was searched and what it was ranked by.</summary>
    [ObservableProperty]
    public partial string ResultDetail { get; private set; } = string.Empty;

    /// <summary>The position columns ticked in the filter; all of them by default, which means no
    /// position filter.</summary>
    public HashSet<string> Positions { get; } = new(PositionChoices.Select(c => c.Header), StringComparer.Ordinal);

    /// <summary>Every position column of the players grid — the picker offers exactly these.</summary>
    public static readonly IReadOnlyList<PlayerColumn> PositionChoices = PlayerColumns.All
        .Where(static c => c.Group == PlayerColumnGroup.Positions)
        .ToList();

    /// <summary>The statistic filters in force; applied server-side so the returned page matches them too.</summary>
    public List<SeasonStatFilterRow> StatFilters { get; } = [];

    /// <summary>The statistics a filter row can pick from.</summary>
    public IReadOnlyList<SeasonStatField> StatFilterOptions
    {
        get
        {
            return SeasonStatFields.All;
        }
    }

    /// <summary>Whether each statistic column is ticked — the checkbox the user flips, keyed by the
    /// statistic's <c>Name</c>. Saved column layouts rebind by name, so a statistic added since then reads
    /// its own default.</summary>
    public Dictionary<string, bool> ColumnVisibility { get; }

    /// <summary>Loads the saved column visibility over the defaults, once per instance.</summary>
    public async Task RestoreColumnsAsync()
    {
        if (_columnsRestored)
        {
            return;
        }

        // The flag is set before the await, so a second call made while the first is still loading
        // returns at once. A load that finds nothing saved is never retried on this instance.
        _columnsRestored = true;
        IReadOnlyDictionary<string, bool>? saved = await _columnLayout.LoadAsync();
        if (saved is null)
        {
            return;
        }

        // Iterates known fields rather than saved keys, so stale saved names are ignored and
        // fields missing from the save keep their defaults.
        foreach (SeasonStatField stat in SeasonStatFields.All)
        {
            if (saved.TryGetValue(stat.Name, out bool on))
            {
                ColumnVisibility[stat.Name] = on;
            }
        }

        RaiseChanged();
    }

    /// <summary>Whether a column is currently in the grid.</summary>
    public bool IsColumnVisible(string name)
    {
        // Unknown names read as hidden rather than throwing.
        return ColumnVisibility.TryGetValue(name, out bool visible) && visible;
    }

    /// <summary>Shows or hides one column.</summary>
    /// <param name="name">The statistic's <c>Name</c>.</param>
    /// <param name="visible">Whether it is ticked.</param>
    public void SetColumnVisible(string name, bool visible)
    {
        // Any name is stored, but VisibleColumns draws only names from SeasonStatFields.All.
        ColumnVisibility[name] = visible;
    }

    /// <summary>Sets whether each of the given columns is ticked.</summary>
    /// <param name="fields">The statistics to set.</param>
    /// <param name="visible">Whether they are ticked.</param>
    public void SetColumnsVisible(IEnumerable<SeasonStatField> fields, bool visible)
    {
        foreach (SeasonStatField field in fields)
        {
            ColumnVisibility[field.Name] = visible;
        }
    }

    /// <summary>Puts every column back to its default visibility.</summary>
    public void ResetColumns()
    {
        foreach (SeasonStatField stat in SeasonStatFields.All)
        {
            ColumnVisibility[stat.Name] = stat.VisibleByDefault;
        }
    }

    /// <summary>The persistence hook, for the view to call when the columns box closes.</summary>
    public Task SaveColumnsAsync()
    {
        return _columnLayout.TrySaveAsync(ColumnVisibility);
    }

    /// <summary>The statistics whose columns are currently drawn, in field order — the view binds its
    /// columns to these.</summary>
    public IEnumerable<SeasonStatField> VisibleColumns
    {
        get
        {
            // Columns come out in SeasonStatFields.All order, not the order they were ticked.
            return SeasonStatFields.All.Where(f => IsColumnVisible(f.Name));
        }
    }

    /// <summary>The seasons ticked in the picker, or <see cref="AllSeasonsAverage"/> alone.</summary>
    public HashSet<string> SelectedSeasons { get; } = new(StringComparer.Ordinal);

    /// <summary>Whether the all-seasons entry is selected.</summary>
    public bool AverageSeasons
    {
        get
        {
            return SelectedSeasons.Contains(AllSeasonsAverage);
        }
    }

    /// <summary>Whether to combine the chosen seasons into one line per player — the same aggregation as
    /// <see cref="AverageSeasons"/> but over an explicit selection rather than everything captured.</summary>
    public bool CombineSelectedSeasons { get; set; }

    /// <summary>Whether one line per player results — either the whole career by average, or a chosen set
    /// of seasons by the picked <see cref="SeasonAggregator"/> when two or more are chosen.</summary>
    public bool CombiningSeasons
    {
        get
        {
            // && binds tighter than ||, so the sentinel alone combines. An explicit selection
            // combines only when the flag is on and at least two real seasons are ticked; with one
            // season, rows stay per season.
            return AverageSeasons || CombineSelectedSeasons && RealSelectedSeasonCount > 1;
        }
    }

    /// <summary>The seasons actually chosen — the average sentinel is not a season.</summary>
    public int RealSelectedSeasonCount
    {
        get
        {
            return SelectedSeasons.Count(s => s != AllSeasonsAverage);
        }
    }

    /// <summary>How seasons combine — the aggregator applied per-player across selected seasons.</summary>
    public string SeasonAggregator { get; set; } = "Average";

    /// <summary>The short label for the active aggregator, used as a column header prefix
    /// (e.g. a Wtd Goals column when Weighted average is the overall aggregator).</summary>
    public string AggregatorShortLabel
    {
        get
        {
            // An unknown aggregator name labels as "Avg", matching CurrentAggregator's fallback to
            // Average.
            return AggregatorShortNames.GetValueOrDefault(SeasonAggregator, "Avg");
        }
    }

    /// <summary>Per-column aggregator overrides, keyed by the statistic's property name (e.g. "Goals").
    /// A player's cell under this column is combined with the overridden aggregator rather than the
    /// overall one, while every other column keeps it.</summary>
    public Dictionary<string, SeasonStatAggregator> AggregatorOverrides { get; } = new(StringComparer.Ordinal);

    /// <summary>The overall aggregator enum value, for the gateway request.</summary>
    public SeasonStatAggregator CurrentAggregator =>
        AggregatorsByName.GetValueOrDefault(SeasonAggregator, SeasonStatAggregator.Average);

    /// <summary>The overridden aggregator for one column, as its display name.
    /// Empty when that column follows the overall aggregator.</summary>
    public string AggregatorOverrideName(string field)
    {
        if (!AggregatorOverrides.TryGetValue(field, out SeasonStatAggregator aggregator))
        {
            return string.Empty;
        }

        // Each enum value has one display name, and overrides are only ever stored from
        // AggregatorsByName, so this lookup always finds one.
        return AggregatorsByName.First(p => p.Value == aggregator).Key;
    }

    /// <summary>Overrides one column's aggregator by display name; an empty name clears it so that
    /// column falls back to the overall <see cref="SeasonAggregator"/>.</summary>
    /// <param name="field">The statistic's <c>Name</c>, e.g. "Goals".</param>
    /// <param name="optionName">The option's display name, or empty to clear.</param>
    public void SetAggregatorOverride(string field, string optionName)
    {
        // Unknown names also clear the override, not only empty ones.
        if (!string.IsNullOrEmpty(optionName) && AggregatorsByName.TryGetValue(optionName, out SeasonStatAggregator aggregator))
        {
            AggregatorOverrides[field] = aggregator;
        }
        else
        {
            AggregatorOverrides.Remove(field);
        }
    }

    /// <summary>The sort column name.</summary>
    public string SortColumn { get; private set; } = "Minutes";

    /// <summary>Whether <see cref="SortColumn"/> sorts descending.</summary>
    public bool SortDescending { get; private set; } = true;

    /// <summary>The scope filter: <see cref="SeasonTotalScope"/> searches the <c>overall</c> scope key
    /// only — the season total; <see cref="EveryScope"/> sends no scope key, so every stored row matches.</summary>
    public string ScopeFilter { get; set; } = SeasonTotalScope;

    /// <summary>The grid's scope choices, for the picker.</summary>
    public IReadOnlyList<string> ScopeOptions { get; } = [SeasonTotalScope, EveryScope];

    /// <summary>Whether statistics are shown per 90 minutes rather than as season totals.</summary>
    public bool PerNinety { get; set; }

    /// <summary>Which players a row's percentiles are measured against.</summary>
    public SeasonPercentilePeers PercentilePeers { get; set; }

    /// <summary>Restrict to senior competitions.</summary>
    public bool SeniorOnly { get; set; }

    /// <summary>The chart's x-axis statistic name.</summary>
    public string ChartX { get; set; } = nameof(SeasonStatRow.NpxGxAPer90);

    /// <summary>
    /// The chart's y-axis statistic name.
    /// </summary>
    public string ChartY { get; set; } = nameof(SeasonStatRow.ProgressivePassRate);

    /// <summary>The bubble-size statistic's name, or null for uniform points.</summary>
    public string? ChartSize { get; set; }

    /// <summary>How many points of the bubble chart wear a name.</summary>
    public int ChartLabelTop { get; set; } = 10;

    /// <summary>Whether each league's stat-specific risk/reward frontier is drawn.</summary>
    public bool ChartFrontier { get; set; }

    IReadOnlyList<ChartFieldOption> IBubbleChartSource.ChartFieldOptions
    {
        get
        {
            return BubbleChartSpec.FieldOptions;
        }
    }

    string IBubbleChartSource.NothingToChart
    {
        get
        {
            return "No captured seasons to chart yet.";
        }
    }

    /// <summary>
    /// Uses the current ChartX, ChartY and ChartSize. A null spec, for no career or no seasons, is
    /// passed straight through.
    /// </summary>
    async Task<IBubbleChart> IBubbleChartSource.LoadChartAsync(CancellationToken ct)
    {
        return await LoadChartAsync(ChartX, ChartY, ChartSize, ct);
    }

    /// <summary>The most seasons <see cref="MinSeasons"/> can ask for: the number of captured seasons,
    /// at least 1.</summary>
    public int MinSeasonsCeiling => Math.Max(1, SeasonOptions.Count(s => s != AllSeasonsAverage));

    /// <summary>Sets <see cref="MinSeasons"/>, clamped to 1..<see cref="MinSeasonsCeiling"/>.</summary>
    /// <param name="value">The <see cref="MinSeasons"/> to clamp in.</param>
    /// <returns>Whether the clamped value changed anything.</returns>
    public bool SetMinSeasons(int value)
    {
        // The ceiling is at least 1, so Clamp never gets min above max. With 3 captured seasons, 7
        // becomes 3 and 0 becomes 1.
        int clamped = Math.Clamp(value, 1, MinSeasonsCeiling);
        if (clamped == MinSeasons)
        {
            // Returning false lets the caller skip a search when nothing changed.
            return false;
        }

        MinSeasons = clamped;
        return true;
    }

    /// <summary>How many filter controls currently differ from their defaults — what the disclosure's
    /// header reports when it is folded, so a closed filter is never mistaken for an open one.</summary>
    public int ActiveFilterCount
    {
        get
        {
            int count = StatFilters.Count(r => r.IsSet);
            if (!string.IsNullOrWhiteSpace(Search))
            {
                count++;
            }

            if (!string.IsNullOrWhiteSpace(ClubSearch))
            {
                count++;
            }

            if (NationFilter != AnyNation)
            {
                count++;
            }

            if (NewgenFilter != "All players")
            {
                count++;
            }

            // One count for the age range whether one end moved or both.
            if (MinAge > 0 || MaxAge < OpenEndedAge)
            {
                count++;
            }

            if (MinWageGbpPerWeek > 0 || MaxWageGbpPerWeek > 0)
            {
                count++;
            }

            // Any unticked position counts, including unticking them all.
            if (Positions.Count != PositionChoices.Count)
            {
                count++;
            }

            if (ScopeFilter != SeasonTotalScope)
            {
                count++;
            }

            if (InShortlistOnly)
            {
                count++;
            }

            if (SelectedLeagueIds.Any())
            {
                count++;
            }

            // A non-null selection counts even when empty.
            if (ChartSelection != null)
            {
                count++;
            }

            if (SeniorOnly)
            {
                count++;
            }

            return count;
        }
    }

    /// <summary>The season picker's entries: <see cref="AllSeasonsAverage"/> followed by each captured
    /// season. Empty until a career with captured seasons is read.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> SeasonOptions { get; private set; } = [];

    /// <summary>Rebuilds the season options from the captured seasons, drops selections that are no
    /// longer captured, and selects the first season when none is left.</summary>
    private void ApplySeasons()
    {
        IReadOnlyList<string> seasons = _capturedSeasons;
        HasSeasons = seasons.Count > 0;
        // The sentinel goes first, so SeasonOptions[1] is always the first captured season.
        // ResetAsync relies on that.
        SeasonOptions = seasons.Count > 0
            ? new[] { AllSeasonsAverage }.Concat(seasons).ToList()
            : [];
        // Re-clamped because a newly read career may hold fewer seasons. MinSeasonsCeiling reads
        // SeasonOptions, so this must follow the assignment above. With 5 captured seasons, a
        // MinSeasons of 7 becomes 5.
        MinSeasons = Math.Clamp(MinSeasons, 1, MinSeasonsCeiling);
        // The sentinel is never dropped here, so a surviving sentinel also blocks the first-season
        // fallback below.
        SelectedSeasons.RemoveWhere(s => s != AllSeasonsAverage && !seasons.Contains(s));
        if (SelectedSeasons.Count == 0 && seasons.Count > 0)
        {
            SelectedSeasons.Add(seasons[0]);
        }
    }

    /// <summary>Flips one season in or out of the filter, without re-reading.
    ///
    /// Choosing the average replaces the selected seasons rather than joining them, and choosing a
    /// season drops the average.</summary>
    /// <param name="season">The season's <c>Name</c>, or <see cref="AllSeasonsAverage"/>.</param>
    /// <param name="on">Whether it is ticked.</param>
    public void ToggleSeason(string season, bool on)
    {
        // Unticking can leave the set empty. Nothing falls back here, unlike ApplySeasons.
        if (!on)
        {
            SelectedSeasons.Remove(season);
        }
        else if (season == AllSeasonsAverage)
        {
            // Cleared first so the sentinel ends up alone.
            SelectedSeasons.Clear();
            SelectedSeasons.Add(season);
        }
        else
        {
            // Choosing a real season drops the sentinel so the two never mix.
            SelectedSeasons.Remove(AllSeasonsAverage);
            SelectedSeasons.Add(season);
        }

        RaiseChanged();
    }

    /// <summary>Selects every captured season at once.</summary>
    public void SelectEverySeason()
    {
        SelectedSeasons.Clear();
        // Only real seasons are added; the sentinel was removed by the Clear.
        foreach (string season in SeasonOptions.Where(s => s != AllSeasonsAverage))
        {
            SelectedSeasons.Add(season);
        }

        RaiseChanged();
    }

    /// <summary>Flips one position column, exactly as ticking its attribute in the players grid does.</summary>
    /// <param name="header">The column's <c>Header</c> — its display name.</param>
    public void TogglePosition(string header)
    {
        // Remove returns false when absent, so one call flips the column either way.
        if (!Positions.Remove(header))
        {
            _ = Positions.Add(header);
        }
    }
}
