using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Staff;

/// <summary>
/// The people database: a saved career's staff, with their stats. The staff mirror of the player database.
/// </summary>
public sealed partial class StaffSearchViewModel : PageViewModel
{
    public const int PageSize = 100;
    public const string AnyJob = "Any job";
    public const string AnyRole = "Any role";

    /// <summary>What the nation filter reads when it is not filtering.</summary>
    public const string AnyNation = "Any";
    /// <summary>
    /// The order is load-bearing. Index 0 means no filter, and BuildFilter maps index 1 to Employed
    /// true and index 2 to false.
    /// </summary>
    public static readonly IReadOnlyList<string> EmploymentOptions = new[]
    {
        "Everyone", // No filter at all.
        "Employed", // Has a contract with a club.
        "No contract", // Unemployed. Owners and chairmen also read here: their board seats are not
                       // contracts.
    };

    /// <summary>How close a contract end must be, in months, keyed by the label the user picks.</summary>
    public static readonly IReadOnlyList<(string Label, int? Months)> ContractWindows =
    [
        ("Any time", null),
        ("Within 6 months", 6),
        ("Within 12 months", 12),
        ("Within 24 months", 24),
    ];

    public static IReadOnlyList<string> RoleOptions { get; } =
        [AnyRole, .. StaffRoles.All.Select(r => r.Label)];

    /// <summary>The jobs the save's staff hold, for the job filter.</summary>
    public IReadOnlyList<string> JobOptions { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Starts with AnyNation so the picker has its not-filtering entry before any save is loaded.
    /// </summary>
    public IReadOnlyList<string> NationOptions { get; private set; } = [AnyNation];

    /// <summary>
    /// The filters shown on the page: the ones that have been added.
    ///
    /// Each of them is presence-based: added is shown, and empty is not filtering.
    /// </summary>
    private readonly HashSet<string> _shownFilters = new(StringComparer.Ordinal);

    /// <summary>The job filter: OR-ed. Empty means any job, Unemployed included.</summary>
    public HashSet<string> SelectedJobs { get; } = new(StringComparer.Ordinal);

    public IEnumerable<string> JobFilter
    {
        get => SelectedJobs.ToList();
        // A null assignment clears the jobs. The filter is shown only when at least one job
        // remains.
        set { SelectedJobs.Clear(); SelectedJobs.UnionWith(value ?? []); if (SelectedJobs.Count > 0) _shownFilters.Add(JobsFilterKey); }
    }

    private string _nation = AnyNation;
    /// <summary>
    /// Only a non-default value shows the filter. Assigning the default back never hides it;
    /// ToggleFilter does that.
    /// </summary>
    public string NationFilter { get => _nation; set { _nation = value; if (value != AnyNation) _shownFilters.Add(NationFilterKey); } }

    private string _employment = EmploymentOptions[0];
    /// <summary>
    /// Shown only for a value other than EmploymentOptions[0]. Going back to "Everyone" leaves the
    /// filter shown.
    /// </summary>
    public string Employment { get => _employment; set { _employment = value; if (value != EmploymentOptions[0]) _shownFilters.Add(EmploymentFilterKey); } }

    /// <summary>One <see cref="StaffRangeFilter"/> per filtered column.</summary>
    public List<StaffRangeFilter> RangeFilters { get; } = [];

    private string _contractWindow = ContractWindows[0].Label;
    /// <summary>
    /// The first window label is the not-filtering value. Setting it back does not hide the filter.
    /// </summary>
    public string ContractWindow { get => _contractWindow; set { _contractWindow = value; if (value != ContractWindows[0].Label) _shownFilters.Add(ContractFilterKey); } }

    /// <summary>
    /// The role being searched for, by label; <see cref="AnyRole"/> when none is.
    /// </summary>
    public string Role { get; private set; } = AnyRole;

    /// <summary>
    /// Only the people on the save's shortlist, which the Plan section has as its list of targets.
    ///
    /// Presence-based, like the rest of the page: on is filtering, off is not. An empty targets list
    /// matches nobody.
    /// </summary>
    private bool _shortlistedOnly;
    /// <summary>
    /// Turning it off leaves the filter shown; only ToggleFilter hides it.
    /// </summary>
    public bool ShortlistedOnly { get => _shortlistedOnly; set { _shortlistedOnly = value; if (value) _shownFilters.Add(ShortlistFilterKey); } }

    /// <summary>
    /// The reach estimate's reputation ceiling: a managed club at 5000 gives a MaxReputation of
    /// 5500. Math.Round rounds half to even. The tooltip shows the margin minus one as "10 %".
    /// </summary>
    public const double WithinReachMargin = 1.1;

    /// <summary>
    /// Only the people who would take a job at the managed club: FM's Staff Interest list where the
    /// save holds it, else an estimate from reputation.
    /// </summary>
    private bool _withinReach;
    /// <summary>
    /// As with ShortlistedOnly, false never removes the key.
    /// </summary>
    public bool WithinReach { get => _withinReach; set { _withinReach = value; if (value) _shownFilters.Add(ReachFilterKey); } }

    // Keys for _shownFilters.
    public const string NationFilterKey = "Nation";
    /// <summary>
    /// This key doubles as the filter's label in the add menu, so renaming it changes what the user
    /// sees. The same is true of NationFilterKey.
    /// </summary>
    public const string EmploymentFilterKey = "Employment";
    public const string ContractFilterKey = "ContractEnds";
    public const string JobsFilterKey = "Jobs";
    public const string ShortlistFilterKey = "Shortlisted";
    public const string ReachFilterKey = "WithinReach";

    public sealed record FilterChoice(string Key, string Label, string Tooltip);

    /// <summary>
    /// The filters this career's page can carry, each with the one-line tip the add menu shows.
    /// Contract ends needs the save's date, the reach filter a managed club, and Shortlisted a plan
    /// over a loaded career.
    /// </summary>
    public IReadOnlyList<FilterChoice> FilterChoices
    {
        get
        {
            var choices = new List<FilterChoice>
            {
                new(JobsFilterKey, "Job", "The jobs they hold, OR-ed. Unemployed staff have no job."),
                new(NationFilterKey, NationFilterKey, "Their nationality."),
                new(EmploymentFilterKey, EmploymentFilterKey,
                    "Employed: has a contract at a club. No contract: unemployed staff, and owners and chairmen, whose board seats are not contracts."),
            };

            // The contract filter is offered only when the save's date was read.
            if (GameDate is not null)
                choices.Add(new(ContractFilterKey, "Contract ends",
                    $"Contracts ending within a window of the save's date ({GameDate}). Staff without a contract always pass."));
            if (CanFilterReach)
                choices.Add(new(ReachFilterKey, HasStaffInterest ? "Interested in joining" : "Within reach",
                    ReachTooltip));
            if (CanPlan)
                choices.Add(new(ShortlistFilterKey, "Shortlisted only",
                    "Only people on your staff shortlist (the star in the grid)."));

            return choices;
        }
    }

    /// <summary>Whether a filter is on the page. Adding shows it; nothing more.</summary>
    public bool IsFilterShown(string key) => _shownFilters.Contains(key);

    /// <summary>Adds a filter to the page (empty, so not yet filtering), or removes and resets one.</summary>
    public void ToggleFilter(string key)
    {
        // Add returns false when the filter is already shown, so one call either shows an empty
        // filter or hides and resets a shown one. The hide branch writes the backing fields rather
        // than the setters, because a setter given a non-default value adds the key straight back.
        if (_shownFilters.Add(key))
        {
            RaiseChanged();
            return;
        }

        _shownFilters.Remove(key);
        switch (key)
        {
            case NationFilterKey: _nation = AnyNation; break;
            case EmploymentFilterKey: _employment = EmploymentOptions[0]; break;
            case ContractFilterKey: _contractWindow = ContractWindows[0].Label; break;
            case JobsFilterKey: SelectedJobs.Clear(); break;
            case ShortlistFilterKey: _shortlistedOnly = false; break;
            case ReachFilterKey: _withinReach = false; break;
        }
        RaiseChanged();
    }

    /// <summary>The role the page is searched for, or null for any role.</summary>
    public StaffRole? SelectedRole => StaffRoles.All.FirstOrDefault(r => r.Label == Role);

    /// <summary>
    /// Searches for a role: shows the columns that matter for it, sorted by its own column. An unknown
    /// label searches for any role.
    /// </summary>
    public async Task UseRoleAsync(string label)
    {
        // An unknown label falls back to AnyRole, which leaves the columns and the sort as they
        // were.
        Role = StaffRoles.All.Any(r => r.Label == label) ? label : AnyRole;
        if (SelectedRole is { } role)
        {
            string[] shown =
            [
                "Name", "Age", "NationName", "Job", "ClubName", "JobRoleCa", role.Column,
                .. role.KeyAttributes,
                "CurrentReputation", "WageGbpPerWeek", "ContractExpiryDate", "PreferredJob",
            ];
            // Every column outside the list is hidden, including ones the user turned on. The
            // result is then saved as this device's layout.
            foreach (var column in StaffColumns.All)
                ColumnVisibility[column.Property] = shown.Contains(column.Property, StringComparer.Ordinal);
            // The role's own column sorts best first.
            SortColumn = role.Column;
            SortDescending = true;
            await _columnLayout.TrySaveAsync(ColumnVisibility);
        }
        RaiseChanged();
    }

    /// <summary>The last contract end the window lets through, as yyyy-MM-dd; null where it is not filtering.</summary>
    private string? ContractEndsBy()
    {
        // An unknown label gives the default tuple, whose Months is null, so it does not filter,
        // the same as "Any time".
        var months = ContractWindows.FirstOrDefault(w => w.Label == ContractWindow).Months;
        // With no window, or a GameDate that is not yyyy-MM-dd, the filter is off and null is
        // returned.
        if (months is not { } window || !DateOnly.TryParseExact(GameDate, "yyyy-MM-dd", out var date))
            return null;
        // AddMonths keeps the day of the month and clamps it to the target month's length, so the
        // 31st plus one month ends on the last day of a 30-day month. The invariant format keeps
        // the string ordinal-comparable with other yyyy-MM-dd dates.
        return date.AddMonths(window).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>The columns a range filter can be added on.</summary>
    public IEnumerable<StaffColumn> RangeFilterOptions =>
        StaffColumns.All.Where(c => c.IsNumeric && IsSortable(c.Property) && Figures.FiltersStaffColumn(c));

    public bool IsRangeFiltered(string property) => RangeFilters.Any(f => f.Column.Property == property);

    public void ToggleRangeFilter(string property)
    {
        if (RangeFilters.FirstOrDefault(f => f.Column.Property == property) is { } existing)
        {
            RemoveRangeFilter(existing);
            return;
        }
        AddRangeFilter(property);
    }

    /// <summary>How many filters are on the page, filtering or not.</summary>
    public int ShownFilterCount => _shownFilters.Count + RangeFilters.Count;

    /// <summary>How many filters are actually filtering.</summary>
    public int ActiveFilterCount =>
        (SelectedJobs.Count > 0 ? 1 : 0)
        + (NationFilter != AnyNation ? 1 : 0)
        + (Employment != EmploymentOptions[0] ? 1 : 0)
        + (ContractWindow != ContractWindows[0].Label ? 1 : 0)
        + (WithinReach ? 1 : 0)
        + (ShortlistedOnly ? 1 : 0)
        + RangeFilters.Count(f => f.IsActive);

    /// <summary>Adds a range filter on a numeric column, once, and shows that column.</summary>
    public void AddRangeFilter(string property)
    {
        // An unknown or non-numeric property, or a column already range-filtered, is ignored.
        if (StaffColumns.Find(property) is not { IsNumeric: true } column
            || RangeFilters.Any(f => f.Column.Property == property))
            return;

        RangeFilters.Add(new StaffRangeFilter(column));
        // The filtered column is shown so the values it narrows on are on screen.
        ColumnVisibility[column.Property] = true;
        RaiseChanged();
    }

    public void RemoveRangeFilter(StaffRangeFilter filter)
    {
        RangeFilters.Remove(filter);
        RaiseChanged();
    }

    public void ToggleJob(string job)
    {
        // Remove returns false when the job was not selected, so the call flips it. Removing the
        // last job leaves the Jobs filter shown but not filtering.
        if (!SelectedJobs.Remove(job))
        {
            SelectedJobs.Add(job);
            _shownFilters.Add(JobsFilterKey);
        }
    }

    public void ClearAllFilters()
    {
        // Iterates over a copy because ToggleFilter removes each key from the set. Every key here
        // is shown, so each call takes the hide-and-reset branch.
        foreach (var key in _shownFilters.ToList()) ToggleFilter(key);
        RangeFilters.Clear();
        RaiseChanged();
    }

    public void Reset()
    {
        ClearAllFilters();
        Role = AnyRole;
        RaiseChanged();
    }

    /// <summary>The gateway's filter for the page as it stands.</summary>
    public StaffFilter BuildFilter() => new()
    {
        Jobs = SelectedJobs.Order(StringComparer.Ordinal).ToArray(),
        NationId = _nationIdsByName.TryGetValue(NationFilter, out var nationId) ? nationId : null,
        Employed = Employment == EmploymentOptions[1] ? true : Employment == EmploymentOptions[2] ? false : null,
        Ranges = [.. RangeFilters
            .Where(f => f.IsActive && Figures.FiltersStaffColumn(f.Column))
            .Select(f => new StaffRange(f.Column.Property, f.Min, f.Max))],
        // An empty shortlist matches nobody: no staff has id -1.
        Ids = ShortlistedOnly
            ? _plans?.Plan.Targets.Select(t => t.StaffId).DefaultIfEmpty(-1L).ToArray() ?? [-1L]
            : [],
        RoleJobCodes = SelectedRole?.JobCodes ?? [],
        RoleKey = SelectedRole?.Key,
        RolePreferredJobs = SelectedRole is { } role ? [role.Label] : [],
        ContractEndsBy = ContractEndsBy(),
        MaxReputation = WithinReach && !HasStaffInterest && ManagedClubReputation is { } reputation
            ? (int)Math.Round(reputation * WithinReachMargin)
            : null,
        InterestedOnly = WithinReach && HasStaffInterest && CanFilterReach,
    };

    /// <summary>Nation ids by name, for the nation filter.</summary>
    private Dictionary<string, int> _nationIdsByName = new(StringComparer.Ordinal);
    private FigureFormat _figures = FigureFormat.Full;

    /// <summary>
    /// The save's figures, as the player has chosen them. Changing the format drops the range filters
    /// it cannot filter, and a sort on a column it cannot show.
    /// </summary>
    public FigureFormat Figures
    {
        get => _figures;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Only the same instance is a no-op. A different instance with the same settings still
            // prunes the range filters and checks the sort.
            if (ReferenceEquals(_figures, value)) return;
            _figures = value;
            // Range filters on columns the new format cannot filter are dropped, not just hidden.
            RangeFilters.RemoveAll(f => !value.FiltersStaffColumn(f.Column));
            // A sort on an unknown column is kept, because only a column that is found and then
            // refused by the format falls back to the default.
            if (StaffColumns.Find(SortColumn) is { } sorted && !value.ShowsStaffColumn(sorted))
            {
                SortColumn = DefaultSortColumn;
                SortDescending = true;
            }
            RaiseChanged();
        }
    }

    public bool IsNonCheat => Figures.IsNonCheat;

    public bool ShowsColumn(StaffColumn column) => Figures.ShowsStaffColumn(column);

    /// <summary>Current ability, or job role CA where the view has no current ability.</summary>
    private string DefaultSortColumn => IsNonCheat ? "JobRoleCa" : "CurrentAbility";

    // Asked when what the page is ranged on changes shape: the date, or the managed club, or the plan.
    public void RequestReload()
    {
        _reloadRequested = true;
        RaiseChanged();
    }

    public bool ConsumeReloadRequest()
    {
        // Reads and clears in one step, so one request leads to one reload.
        var pending = _reloadRequested;
        _reloadRequested = false;
        return pending;
    }

    /// <summary>How many the shortlist holds, for the page's tooltip.</summary>
    public int ShortlistCount => _plans?.Plan.Targets.Count ?? 0;

    /// <summary>
    /// The shortlist's staff, with the role each was targeted for, grouped by role and best first in
    /// that role's column. One gateway search over their ids.
    /// </summary>
    public async Task<IReadOnlyList<(StaffRow Row, StaffRole? Role)>> ShortlistAsync(
        CancellationToken ct = default)
    {
        // An empty shortlist, or no plan or career, returns empty without a gateway call.
        if (_plans is null || _loaded is null || _plans.Plan.Targets.Count == 0)
            return Array.Empty<(StaffRow, StaffRole?)>();

        var targets = _plans.Plan.Targets.ToList();
        // Take is the target count, so every target comes back in one page. No sort is asked for,
        // because the order is set below.
        var page = await _gateway.SearchStaffAsync(_loaded.Key, new StaffSearchRequest(new StaffFilter
        {
            Ids = targets.Select(t => t.StaffId).ToArray(),
        }, [], 0, targets.Count), ct);

        // ToDictionary throws if the gateway returns the same StaffId twice.
        var byId = page.Rows.ToDictionary(r => r.StaffId);
        // Targets the gateway returned no row for are dropped. A null role label orders first
        // under the ordinal comparer. Within a role, a missing value ranks as 0.
        return targets
            .Where(t => byId.ContainsKey(t.StaffId))
            .Select(t => (Row: byId[t.StaffId], Role: StaffRoles.Find(t.RoleKey)))
            .OrderBy(x => x.Role?.Label, StringComparer.Ordinal)
            .ThenByDescending(x => x.Role is null ? 0 : StaffColumns.Value(x.Row, x.Role.Column) ?? 0)
            .ToList();
    }

    /// <summary>
    /// Takes one person off the shortlist from the Shortlist section itself: each of its rows carries a
    /// star, and it is the same shortlist the page's star writes.
    /// </summary>
    public async Task RemoveFromShortlistAsync(long staffId)
    {
        if (_plans is null || _loaded is null) return;
        await _plans.RemoveTargetAsync(_loaded.Key, staffId);
        RaiseChanged();
    }

    // The shortlist is one the Plan section reads too: the page's star writes to it, and the tooltip
    // counts it.
    private readonly StaffPlanStore? _plans;
    private CareerHandle? _loaded;

    /// <summary>Whether a person is on the shortlist, for the star next to each name.</summary>
    public bool IsTarget(StaffRow row) => _plans?.IsTarget(row.StaffId) ?? false;

    /// <summary>Whether the star has anywhere to write to: a plan over a loaded career.</summary>
    public bool CanPlan => _plans is not null && _loaded is not null;

    /// <summary>
    /// The role a person is targeted for by the star: the searched role, where there is one; else the
    /// role of their job; else the role named as their best. Null where none of that fits, so there is
    /// nothing to target them as.
    /// </summary>
    public static string? TargetRoleFor(StaffRow row, StaffRole? searched) =>
        searched?.Key
        ?? StaffRoles.ForJob(row.JobCode)?.Key
        ?? StaffRoles.All.FirstOrDefault(r => r.Label == row.BestRole)?.Key;

    /// <summary>
    /// The star: adds the person to the plan as a target (for the role the page is searched for, where
    /// there is one), where they are not already one; else takes them off. One writer for the page, the
    /// grid and the profile panel together.
    /// </summary>
    public async Task ToggleTargetAsync(StaffRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_plans is null || _loaded is null) return;

        // An existing target is taken off whatever role it was added for.
        if (_plans.IsTarget(row.StaffId))
        {
            await _plans.RemoveTargetAsync(_loaded.Key, row.StaffId);
        }
        else if (TargetRoleFor(row, SelectedRole) is { } roleKey)
        {
            // Where TargetRoleFor finds no role, nothing is added, but RaiseChanged still runs.
            await _plans.AddTargetAsync(_loaded.Key, row.StaffId, roleKey, row.Name);
        }

        RaiseChanged();
    }

    [ObservableProperty] public partial string SaveName { get; private set; } = string.Empty;
    [ObservableProperty] public partial string StatusLine { get; private set; } = string.Empty;
    [ObservableProperty] public partial string ResultSummary { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool IsBusy { get; private set; }
    [ObservableProperty] public partial bool IsDatabaseAvailable { get; private set; }
    [ObservableProperty] public partial bool HasStaff { get; private set; }
    [ObservableProperty] public partial long StaffCount { get; private set; }

    /// <summary>
    /// The save's date, as yyyy-MM-dd, for the contract-ends filter: the window is calendar months
    /// measured off this date. Null where nothing is readable.
    /// </summary>
    public string? GameDate { get; private set; }

    /// <summary>
    /// The managed club and its reputation: the reach filter's baseline.
    /// </summary>
    public string? ManagedClubName { get; private set; }
    public int? ManagedClubReputation { get; private set; }

    /// <summary>
    /// Whether the save holds FM's Staff Interest list for the managed club, which the reach filter
    /// then reads instead of estimating.
    /// </summary>
    public bool HasStaffInterest { get; private set; }

    /// <summary>
    /// Whether the reach filter can be offered: it needs the managed club's reputation, and the interest
    /// list is not used while searching for a Manager.
    /// </summary>
    public bool CanFilterReach => ManagedClubReputation is not null
        && (!HasStaffInterest || SelectedRole?.Key != "Manager");

    /// <summary>
    /// The filter's chip label: it really is the game's list, where the save allowed reading one.
    /// </summary>
    public string ReachLabel => HasStaffInterest
        ? $"Interested in joining {ManagedClubName}"
        : $"Within reach of {ManagedClubName} (estimate)";

    /// <summary>
    /// What the toggle means, plainly: the game's own list where there is one to read, for the searched
    /// job where there is one, or an estimate.
    /// </summary>
    public string ReachTooltip => HasStaffInterest
        ? $"Who FM's Staff Interest filter would list for {ManagedClubName}'s first team"
            + (SelectedRole is { } role ? $", for the {role.Label} job" : ", for the job FM would offer each of them")
            + ". Rebuilt from the save (93 % agreement with FM's own list); your Assistant Manager is taken as the judge."
        : $"An estimate: reputation no more than {WithinReachMargin - 1:P0} above {ManagedClubName}'s. "
            + "FM also weighs the job, the wage and their ambition.";

    private readonly ICareerGateway _gateway;
    private readonly ICareerContext _careers;
    private readonly StaffColumnLayoutStore _columnLayout;

    public StaffSearchViewModel(ICareerGateway gateway, ICareerContext careers,
        StaffColumnLayoutStore columnLayout, StaffPlanStore? plans = null,
        IStaffProjector? projector = null)
    {
        _gateway = gateway;
        _careers = careers;
        _columnLayout = columnLayout;
        _plans = plans;
        _projector = projector;
        // Every column gets an entry up front, keyed ordinally, so lookups by property find each
        // one.
        ColumnVisibility = StaffColumns.All.ToDictionary(c => c.Property, c => c.DefaultVisible, StringComparer.Ordinal);
    }

    // The staff projection, the same way the players page has one.

    private readonly IStaffProjector? _projector;
    private bool _reloadRequested;

    public const int ProjectionSeasons = 3;

    /// <summary>Whether a projector is available at all.</summary>
    public bool CanProject => _projector is not null;

    /// <summary>Whether the Projected columns are on.</summary>
    public bool Projecting { get; private set; }

    /// <summary>Whether a projection exists for this save, for the tooltip and the toggle's enabled state.</summary>
    public bool HasProjection { get; private set; }

    /// <summary>The date the projection was run at.</summary>
    public string? ProjectionAsOf { get; private set; }

    public void SetProjecting(bool on)
    {
        // Projecting never becomes true without a projector, whatever is asked.
        Projecting = on && _projector is not null;
        if (Projecting)
        {
            // Turning projection on shows the Projected columns.
            ColumnVisibility["ProjectedCa"] = true;
            ColumnVisibility["ProjectedRoleCa"] = true;
        }
        else
        {
            // Leaving projection moves the sort off a Projected column and drops range filters on
            // those columns. IsSortable refuses those columns while not projecting, so neither
            // could stay.
            LeaveProjectedSort();
            RangeFilters.RemoveAll(f => StaffRow.ProjectedColumns.Contains(f.Column.Property));
        }
        RaiseChanged();
    }

    /// <summary>
    /// Whether a column can be sorted on right now: the Projected ones only while projecting, since
    /// there is nothing to order by without the projection behind them.
    /// </summary>
    public bool IsSortable(string property) => Projecting || !StaffRow.ProjectedColumns.Contains(property);

    private void LeaveProjectedSort()
    {
        if (!StaffRow.ProjectedColumns.Contains(SortColumn)) return;
        SortColumn = DefaultSortColumn;
        SortDescending = true;
    }

    private string sortColumn = "CurrentAbility";

    /// <summary>
    /// The columns' visibility, by <see cref="StaffColumn.Property"/>. Defaults are each column's;
    /// <see cref="RestoreColumnsAsync"/> takes this device's saved choices.
    /// </summary>
    public Dictionary<string, bool> ColumnVisibility { get; }

    /// <summary>The columns to show, in <see cref="StaffColumns.All"/>'s order, that the figure format can show.</summary>
    public IReadOnlyList<StaffColumn> VisibleColumns => StaffColumns.All
        .Where(c => ColumnVisibility.GetValueOrDefault(c.Property) && ShowsColumn(c)).ToArray();

    /// <summary>Takes this device's saved column choices. Idempotent.</summary>
    public async Task RestoreColumnsAsync()
    {
        // The flag is set before the await, so a second call made while the layout is still
        // loading returns at once instead of loading it twice.
        if (_columnsRestored) return;
        _columnsRestored = true;
        var saved = await _columnLayout.LoadAsync();
        if (saved is null) return;
        // Only known columns are taken from the saved layout. A saved name no column has is
        // ignored, and a column the save lacks keeps its current visibility.
        foreach (var column in StaffColumns.All)
            if (saved.TryGetValue(column.Property, out var visible)) ColumnVisibility[column.Property] = visible;
        RaiseChanged();
    }

    public async Task SetColumnVisibleAsync(string property, bool visible)
    {
        ColumnVisibility[property] = visible;
        RaiseChanged();
        await _columnLayout.TrySaveAsync(ColumnVisibility);
    }

    /// <summary>One header toggle turns its whole group on or off (Name stays on).</summary>
    public async Task SetGroupVisibleAsync(StaffColumnGroup group, bool visible)
    {
        // Name is skipped so every row keeps something to identify it.
        foreach (var column in StaffColumns.All)
            if (column.Group == group && column.Property != "Name")
                ColumnVisibility[column.Property] = visible;
        RaiseChanged();
        await _columnLayout.TrySaveAsync(ColumnVisibility);
    }

    public async Task ResetColumnsAsync()
    {
        foreach (var column in StaffColumns.All) ColumnVisibility[column.Property] = column.DefaultVisible;
        RaiseChanged();
        // Forget this device's layout too: otherwise it comes straight back the next time the columns are taken.
        await _columnLayout.TrySaveAsync(ColumnVisibility);
    }

    public string SortColumn { get => sortColumn; private set => sortColumn = value; }
    private bool _columnsRestored;
    public bool SortDescending { get; private set; } = true;

    /// <summary>
    /// Sorts by a column: the same column twice flips the way, a new one arrives the way that suits its
    /// kind, and anything the view's format cannot show is not sorted at all.
    /// </summary>
    public void ToggleSort(string property)
    {
        // A column the format cannot show leaves the sort unchanged.
        if (StaffColumns.Find(property) is { } column && !Figures.ShowsStaffColumn(column)) return;
        if (SortColumn == property) SortDescending = !SortDescending;
        else
        {
            SortColumn = property;
            // A new numeric column starts best first (descending), and any other column starts
            // ascending.
            SortDescending = StaffColumns.Find(property)?.IsNumeric == true;
        }
        RaiseChanged();
    }

    /// <summary>
    /// Loads the page's filter options and reports whether the career can be searched.
    /// </summary>
    public async Task LoadAsync()
    {
        // The saved layout is taken before the career is checked, so it applies even when nothing
        // can be searched.
        await RestoreColumnsAsync();

        var career = await _careers.EnsureLoadedAsync();
        IsDatabaseAvailable = career is not null && career.IsReady;
        SaveName = career?.SaveLabel ?? string.Empty;

        if (career is null || !IsDatabaseAvailable)
        {
            StatusLine = career?.Unavailable ?? "No career is selected.";
            return;
        }

        StaffSearchContextDto context;
        try { context = await _gateway.StaffContextAsync(career.Key); }
        catch (GatewayException ex)
        {
            // Marking the database unavailable makes LoadPageAsync return empty pages until the
            // next successful load.
            IsDatabaseAvailable = false;
            StatusLine = $"The career could not be opened: {ex.Message}";
            return;
        }

        // Set only after the context is read, so CanPlan and the star stay off for a career that
        // could not be opened.
        _loaded = career;
        // A shortlist that could not be read leaves the page usable without one.
        if (_plans is not null)
        {
            try { await _plans.LoadAsync(career.Key); }
            catch (GatewayException) { }
        }
        HasStaff = context.HasStaff;
        StaffCount = context.StaffCount;
        if (!string.IsNullOrWhiteSpace(context.SaveLabel)) SaveName = context.SaveLabel;
        JobOptions = context.Jobs;
        GameDate = context.GameDate;
        HasProjection = context.HasProjection;
        ProjectionAsOf = context.ProjectionAsOf;
        ManagedClubName = context.ManagedClubName;
        ManagedClubReputation = context.ManagedClubReputation;
        HasStaffInterest = context.HasStaffInterest;
        // A save without the managed club's reputation cannot estimate reach, so the toggle is
        // forced off. Assigning false does not touch the shown set.
        if (ManagedClubReputation is null) WithinReach = false;
        // Without a save date there is nothing to measure a window from. Setting the default label
        // does not add the filter key.
        if (GameDate is null) ContractWindow = ContractWindows[0].Label;

        // Keyed by name, where two rows can share one, and the name has all the filter needs.
        _nationIdsByName = context.Nations
            .Where(n => !string.IsNullOrWhiteSpace(n.Name))
            .GroupBy(n => n.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
        List<string> nationOptions = [AnyNation];
        nationOptions.AddRange(_nationIdsByName.Keys.Order(StringComparer.Ordinal));
        NationOptions = nationOptions;
        // A nation this save does not have falls back to AnyNation, which does not show the nation
        // filter.
        if (!_nationIdsByName.ContainsKey(NationFilter)) NationFilter = AnyNation;

        // Jobs the new save's staff do not hold are dropped from the selection.
        SelectedJobs.IntersectWith(JobOptions);

        StatusLine = HasStaff
            ? $"{StaffCount:N0} staff in the save"
            : "This career has no staff yet. Rebuild it from the save to read managers, coaches and scouts.";

        RaiseChanged();
    }

    /// <summary>One page of staff under the current filters and sort.</summary>
    public async Task<(IReadOnlyList<StaffRow> Rows, int TotalCount)> LoadPageAsync(
        int skip, int take, CancellationToken ct = default)
    {
        // Returns before IsBusy is set, so an unavailable page never flashes busy.
        if (!IsDatabaseAvailable || !HasStaff || _loaded is null)
            return (Array.Empty<StaffRow>(), 0);

        IsBusy = true;
        try
        {
            var request = new StaffSearchRequest(BuildFilter(),
                new[] { new SortSpec(SortColumn, SortDescending) }, skip, take);
            var page = await _gateway.SearchStaffAsync(_loaded.Key, request, ct);

            // Singular wording only for exactly one.
            ResultSummary = page.TotalCount == 1 ? "1 member of staff" : $"{page.TotalCount:N0} staff";
            if (Projecting && !HasProjection) ResultSummary += " · staff projection not made yet";

            // No projection asked for means none shown: stale numbers left on a recycled row would read
            // as this page's.
            if (!Projecting)
                foreach (var row in page.Rows)
                {
                    row.ProjectedCa = null;
                    row.ProjectedRoleCa = null;
                }

            // A total above int.MaxValue throws OverflowException here, and the catch below turns
            // it into "Query failed" with an empty page.
            return (page.Rows, checked((int)page.TotalCount));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and reaches the caller. Any other failure becomes the
            // summary and an empty page with a zero total.
            ResultSummary = $"Query failed: {ex.Message}";
            return (Array.Empty<StaffRow>(), 0);
        }
        finally
        {
            // Runs on cancellation too, so the page is never left busy.
            IsBusy = false;
        }
    }
}
