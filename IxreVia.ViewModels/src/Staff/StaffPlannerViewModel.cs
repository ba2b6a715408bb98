using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Staff;

/// <summary>
/// The staff planner: a club's backroom by department and role, each role
/// compared with the same role at the league's other clubs, plus the saved
/// shortlist, the keep-an-eye-on list and the wage cap.
/// </summary>
public sealed partial class StaffPlannerViewModel : PageViewModel {
    private readonly ICareerGateway gateway;
    private readonly ICareerContext careers;
    private readonly StaffPlanStore plans;
    private readonly StaffSearchViewModel search;
    private readonly IStaffProjector? projector;
    private CareerHandle? _loaded;
    private StaffPlannerDto _data = StaffPlannerDto.Empty;

    /// <summary>A contract that runs out this soon is urgent: 12 months.</summary>
    public const int ContractUrgentMonths = 12;

    /// <summary>One that runs out by here is getting to the warning line: 24 months.</summary>
    public const int ContractWarningMonths = 24;

    /// <summary>Rows for the saved shortlist, keyed by staff id.</summary>
    private Dictionary<long, StaffRow> _targetRows =
        new Dictionary<long, StaffRow>();

    /// <summary>
    /// Projected rows for the staff and the shortlist, keyed by staff id.
    /// Unused while <see cref="ProjectionSeasons"/> is 0.
    /// </summary>
    private Dictionary<long, StaffRow> _projected =
        new Dictionary<long, StaffRow>();

    /// <summary>Pass the gateway, the open career, the plan store and the search surface. <paramref name="projector"/> is optional: the page works without it, with projection disabled.</summary>
    public StaffPlannerViewModel(ICareerGateway gateway, ICareerContext careers,
                                 StaffPlanStore plans, StaffSearchViewModel search,
                                 IStaffProjector? projector = null) {
        this.gateway = gateway;
        this.careers = careers;
        this.plans = plans;
        this.search = search;
        this.projector = projector;
    }

    /// <summary>The career the page last loaded, or null before the first load.</summary>
    public string? LoadedCareerKey => _loaded?.Key;

    /// <summary>True when a projector is wired in and projection can be attempted.</summary>
    public bool CanProject => projector != null;

    /// <summary>Seasons the shown figures are projected forward; 0 is off.</summary>
    public int ProjectionSeasons { get; private set; }

    /// <summary>A player-facing refusal after the last projection attempt, or null.</summary>
    public string? ProjectionError { get; private set; }

    /// <summary>True when the last refusal says a pass is needed first.</summary>
    public bool ProjectionNeedsPass { get; private set; }

    /// <summary>
    /// Project every shown figure forward the given seasons (0 = off): the
    /// club's staff and the saved shortlist, in one projector call.
    /// </summary>
    public async Task SetProjectionAsync(int seasons) {
        // A refusal from an earlier attempt is cleared before every attempt, including one that
        // turns projection off.
        ProjectionError = null;
        ProjectionNeedsPass = false;
        // A request for 0 or fewer seasons, or a page with no projector, turns projection off
        // rather than failing.
        if (seasons <= 0 || projector == null) {
            ProjectionSeasons = 0;
            _projected = new Dictionary<long, StaffRow>();
            Rebuild();
            return;
        }
        IsBusy = true;
        try {
            // Staff and shortlist rows go to the projector together, so both are projected to the
            // same horizon in one call.
            List<StaffRow> displayed =
                [.. _data.Staff, .. _targetRows.Values];
            IReadOnlyDictionary<long, StaffRow> projected =
                await projector.ProjectAsync(_data.Game, displayed, seasons);
            _projected = new Dictionary<long, StaffRow>(projected);
            ProjectionSeasons = seasons;
        }
        catch (StaffProjectionUnavailableException refused) {
            ProjectionError = refused.Message;
            ProjectionNeedsPass = refused.NeedsPass;
            ProjectionSeasons = 0;
            _projected = new Dictionary<long, StaffRow>();
        }
        finally {
            IsBusy = false;
        }
        // Rebuilds after either outcome, so the page shows the projected figures or today's
        // figures again.
        Rebuild();
    }

    /// <summary>A row as the page is showing it at the current horizon: the same person, with each shown attribute projected.</summary>
    private StaffRow Shown(StaffRow row) =>
        ProjectionSeasons > 0 && _projected.TryGetValue(row.StaffId, out StaffRow projected)
            ? projected : row;

    /// <summary>The unprojected row for a staff member, from the club's staff or the shortlist; null when neither has them.</summary>
    public StaffRow? Today(long staffId) =>
        _data.Staff.FirstOrDefault(s => s.StaffId == staffId)
        ?? _targetRows.GetValueOrDefault(staffId);

    // --- figures --------------------------------------------------------

    /// <summary>True while a load or a projection is running.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>Plain English for the application bar.</summary>
    [ObservableProperty]
    public partial string StatusLine { get; private set; } = string.Empty;

    /// <summary>The save's name, for the page header.</summary>
    [ObservableProperty]
    public partial string SaveName { get; private set; } = string.Empty;

    /// <summary>The managed club; null when the save has none.</summary>
    public long? ClubId => _data.ClubId;

    /// <summary>Whether the save names a managed club whose staff are read.</summary>
    public bool HasClub => ClubId is not null;

    /// <summary>The squads whose backrooms can be shown.</summary>
    public IReadOnlyList<StaffSquadDto> Squads { get; private set; } = [];

    /// <summary>The side showing on the backroom; the first squad's until another is chosen.</summary>
    public int SelectedSide { get; private set; }

    /// <summary>The shown side's name, for the page's own heading.</summary>
    public string SelectedSquadName =>
        Squads.FirstOrDefault(s => s.Side == SelectedSide)?.Name
        ?? "First Team";

    /// <summary>Show another side's backroom. An unknown side falls back to the first squad.</summary>
    public void SelectSide(int side) {
        // A side not among the squads falls back to the first squad, so SelectedSide always names
        // a shown squad.
        SelectedSide = Squads.Any(s => s.Side == side) ? side : 0;
        Rebuild();
    }

    /// <summary>The side a row works under, or the first squad when its team is not among the squads.</summary>
    public int SideOf(StaffRow? row) =>
        row?.TeamCode is { } code
            ? Squads.FirstOrDefault(s => s.TeamCode == code)?.Side ?? 0
            : 0;

    /// <summary>The staff of the shown side.</summary>
    private IEnumerable<StaffRow> SideStaff =>
        _data.Staff.Where(s => SideOf(s) == SelectedSide);

    /// <summary>True when the loaded career has staff.</summary>
    public bool HasStaff => _data.HasStaff;

    // --- the club -------------------------------------------------------

    /// <summary>The club's name, or "" when none is resolved.</summary>
    public string ClubName => _data.ClubName ?? "";

    /// <summary>Plain English name of the club's league, or null when it is not in one.</summary>
    public string? LeagueName => _data.LeagueName;

    /// <summary>How many clubs are in that league (0 when it is not known).</summary>
    public int LeagueClubs => _data.LeagueClubs;

    // --- totals ---------------------------------------------------------
    /// <summary>How many people make up the shown side's backroom.</summary>
    public int StaffCount => SideStaff.Count();

    /// <summary>What the shown side's backroom is paid per week together; unknown wages count as nothing.</summary>
    public long WeeklyWages => SideStaff.Sum(s => s.WageGbpPerWeek ?? 0);

    /// <summary>The save's date as "yyyy-MM-dd", for ages; "" when unknown.</summary>
    public string GameDate => _data.GameDate;

    // --- departments and league comparison ------------------------------
    /// <summary>The club's departments in page order; empty when there is no managed club.</summary>
    public IReadOnlyList<StaffPlannerDepartmentView> Departments { get; private set; } = [];

    /// <summary>True when coverage suggestions are switched on, the game supports them and there is a club.</summary>
    public bool CoverageEnabled =>
        StaffTrainingStars.Enabled && _data.Game == StaffGame.Fm24 && HasClub;

    /// <summary>Which coaches cover which areas; empty while <see cref="CoverageEnabled"/> is false.</summary>
    public IReadOnlyList<StaffCoverageArea> Coverage { get; private set; } = [];

    /// <summary>The wages ceiling, or null when none is set.</summary>
    public long? WageCap => plans.Plan.WageCap;

    // --- load -----------------------------------------------------------
    /// <summary>Refresh the opened career, then the staff and figures that come with it.</summary>
    public async Task LoadAsync() {
        IsBusy = true;
        try {
            CareerHandle? career = await careers.EnsureLoadedAsync();
            SaveName = career?.SaveLabel ?? string.Empty;

            // Clears the previous career's figures so they are not shown under a career that
            // cannot be read.
            if (career is null || !career.IsReady) {
                StatusLine = career?.Unavailable ?? "No career is selected.";
                _data = StaffPlannerDto.Empty;
                _targetRows = new Dictionary<long, StaffRow>();
                Rebuild();
                return;
            }

            // The career is recorded only once it is ready. Plan changes made later are saved
            // against this key.
            _loaded = career;
            try {
                StaffPlannerDto data = await gateway.StaffPlannerAsync(career.Key);
                _data = data;
                // The saved shortlist, then drop anyone on it who is already
                // on the club's own staff.
                await plans.LoadAsync(career.Key);
                // Runs after the plan is loaded and before the targets' rows are read, so people
                // already hired are neither fetched nor shown as targets.
                await DropHiredTargetsAsync(career.Key);
                // The shortlist's own rows.
                await LoadTargetsAsync(career.Key);
            }
            catch (GatewayException caught) {
                StatusLine = "The career could not be opened: " + caught.Message;
                _data = StaffPlannerDto.Empty;
                _targetRows = new Dictionary<long, StaffRow>();
                Rebuild();
                return;
            }

            // Staff is checked first. A save with staff but no managed club gets its own message,
            // not a count.
            StatusLine = _data.HasStaff
                ? _data.ClubId is null
                    ? "This save has no managed club, so there is no backroom to plan."
                    : $"{_data.Staff.Count} staff at {ClubName}"
                        + (string.IsNullOrEmpty(LeagueName)
                            ? ""
                            : $" · compared with {LeagueClubs} clubs in {LeagueName}")
                : "This career has no staff yet. Rebuild it from the save to read managers, coaches and scouts.";

            // A reload keeps the last requested horizon and projects the new rows instead of
            // dropping back to today's figures.
            if (ProjectionSeasons > 0) {
                // Re-project whatever arrived so the figures stay at the
                // horizon the player last asked for.
                await SetProjectionAsync(ProjectionSeasons);
            }
            else {
                Rebuild();
            }
        }
        finally {
            IsBusy = false;
        }
    }

    /// <summary>Drop shortlist targets who are already on the club's own staff.</summary>
    private async Task DropHiredTargetsAsync(string careerKey) {
        // Without a managed club there is no own staff to compare against, so the shortlist is
        // left alone.
        if (_data.ClubId is null) {
            return;
        }
        HashSet<long> ours = [.. _data.Staff.Select(s => s.StaffId)];
        // The plan is saved only when someone is actually removed.
        if (!plans.Plan.Targets.Exists(t => ours.Contains(t.StaffId))) {
            return;
        }
        await plans.UpdateAsync(careerKey, plan =>
            plan.Targets.RemoveAll(t => ours.Contains(t.StaffId)));
    }

    /// <summary>Read the rows of everyone on the shortlist in one gateway call.</summary>
    private async Task LoadTargetsAsync(string careerKey) {
        // Duplicate ids in the plan are requested once. Setting the limit to the id count asks for
        // every row in one page.
        long[] ids = plans.Plan.Targets.Select(t => t.StaffId).Distinct().ToArray();
        // With an empty shortlist the gateway is not called, and old rows are cleared so nothing
        // stale is shown.
        if (ids.Length == 0) {
            _targetRows = new Dictionary<long, StaffRow>();
            return;
        }
        StaffSearchRequest request = new StaffSearchRequest(
            new StaffFilter { Ids = ids }, [], Skip: 0, Take: ids.Length);
        StaffPage page = await gateway.SearchStaffAsync(careerKey, request);
        // ToDictionary throws if a staff id appears twice in the returned rows.
        _targetRows = page.Rows.ToDictionary(r => r.StaffId);
    }

    /// <summary>
    /// Re-shape the current row set: which side's backroom the page is
    /// showing, with which figures, and how the league reads against it.
    /// Called on every load, projection change and shown-side switch.
    /// </summary>
    private void Rebuild() {
        // Without squads from the save there is one: the first team.
        Squads = _data.Squads is { Count: > 0 } squads
            ? squads
            : [new StaffSquadDto(_data.FirstTeamCode ?? 0, "First Team", 0)];
        // A reload can remove the chosen side, so it is reset to the first squad instead of
        // showing an empty backroom.
        if (Squads.All(s => s.Side != SelectedSide)) {
            SelectedSide = 0;
        }
        // Jobs that map to no role are dropped. Holders are sorted best first, with a missing
        // figure treated as 0, so holders[0] is the club's best for the rank below.
        Dictionary<string, List<StaffRow>> byRole = SideStaff
            .Select(s => (Role: StaffRoles.ForJob(s.JobCode), Row: Shown(s)))
            .Where(x => x.Role is not null)
            .GroupBy(x => x.Role!.Key)
            .ToDictionary(g => g.Key,
                g => g.OrderByDescending(x => x.Row.JobRoleCa ?? 0)
                      .Select(x => x.Row).ToList());

        Dictionary<string, List<StaffLeagueRoleDto>> leagueByRole =
            _data.League.Where(l => l.Side == SelectedSide)
                .GroupBy(l => l.RoleKey)
                .ToDictionary(g => g.Key,
                    g => g.OrderByDescending(l => l.BestRoleCa).ToList());

        // Every role key listed by a department is expected to resolve, because the result is
        // dereferenced without a null check.
        Departments = ClubId is null
            ? new List<StaffPlannerDepartmentView>()
            : StaffDepartments.All.Select(d => new StaffPlannerDepartmentView(d,
                d.RoleKeys.Select(k => StaffRoles.Find(k))
                    .Select(role => BuildRoleView(role!, byRole, leagueByRole))
                    .ToList())).ToList();
        // Coverage is worked out from the shown side's coaching roles only, using projected rows
        // when projection is on.
        Coverage = !CoverageEnabled
            ? Array.Empty<StaffCoverageArea>()
            : StaffCoverage.Suggest(SideStaff.Where(s =>
                  StaffRoles.ForJob(s.JobCode) is { } role &&
                  StaffCoverage.CoachingRoles.Contains(role.Key)).Select(Shown).ToList());

        RaiseChanged();
    }

    /// <summary>One row of the tables: the club's holders of a role, the league's figures for it, and where the club's best holder stands among them.</summary>
    private StaffPlannerRoleView BuildRoleView(StaffRole role,
        Dictionary<string, List<StaffRow>> byRole,
        Dictionary<string, List<StaffLeagueRoleDto>> leagueByRole) {
        List<StaffRow> holders = byRole.GetValueOrDefault(role.Key) ?? [];
        List<StaffLeagueRoleDto> league = leagueByRole.GetValueOrDefault(role.Key) ?? [];

        // A tie with another club does not push ours down.
        int? rank = holders.Count > 0 && holders[0].JobRoleCa is int ours && league.Count > 0
            ? 1 + league.Count(l => l.BestRoleCa > ours
                && l.ClubId != _data.ClubId)
            : null;

        double? typical = null;
        if (_data.LeagueClubs > 0) {
            // Clubs with nobody in this role are zeroes, not missing data.
            List<int> counts = league.Select(l => l.Count).ToList();
            // Clubs with no row for this role are padded in as zero counts, so the median is taken
            // over the whole league. Math.Max keeps the padding at none when there are more rows
            // than LeagueClubs. For example, with 6 clubs and rows counting 1, 2 and 3, the sorted
            // list is 0,0,0,1,2,3 and the typical count is (0+1)/2 = 0.5.
            counts.AddRange(Enumerable.Repeat(0, Math.Max(0, _data.LeagueClubs - counts.Count)));
            counts.Sort();
            int middle = counts.Count / 2;
            typical = counts.Count % 2 == 1
                ? counts[middle] : (counts[middle - 1] + counts[middle]) / 2.0;
        }

        // Targets with no loaded row are skipped. This also keeps the dictionary lookups below
        // from missing.
        List<StaffPlanTarget> targets = plans.Plan.Targets
            .Where(t => t.RoleKey == role.Key
                && t.Side == SelectedSide
                && _targetRows.ContainsKey(t.StaffId))
            .ToList();
        List<StaffRow> targetRows = targets.Select(t => Shown(_targetRows[t.StaffId])).ToList();
        List<StaffRow> active = targets.Where(t => t.Active)
            .Select(t => Shown(_targetRows[t.StaffId])).ToList();
        (int Rank, int Of)? topTargetRank = active.Count > 0
            && StaffColumns.Value(active[0], role.Column) is int topCa
            ? RankAmongLeague(role.Key, topCa, SelectedSide)
            : null;

        return new StaffPlannerRoleView {
            Role = role,
            Holders = holders,
            Rank = rank,
            RankedClubs = league.Count + (rank is not null && league.All(
                l => l.ClubId != _data.ClubId) ? 1 : 0),
            TypicalCount = typical,
            Limit = SelectedSide == 0
                && plans.Plan.Limits.TryGetValue(role.Key, out int limit) && limit > 0
                    ? limit : null,
            League = league,
            Targets = targetRows,
            TopTargetRank = topTargetRank,
            ActiveTargets = active };
    }

    /// <summary>A role's view, or null when no department shows it.</summary>
    public StaffPlannerRoleView? RoleView(string roleKey) =>
        Departments.SelectMany(d => d.Roles)
            .FirstOrDefault(v => v.Role.Key == roleKey);

    /// <summary>Where a given role figure lands among the other clubs' bests for the same role: 1-based, out of the other clubs plus this one; null when there is no league comparison for it at all.</summary>
    public (int Rank, int Of)? RankAmongLeague(string roleKey, int roleCa,
        int? side = null) {
        int s = side ?? SelectedSide;  // read the shown squad when none is asked for
        List<StaffLeagueRoleDto> league = _data.League
            .Where(l => l.RoleKey == roleKey && l.Side == s).ToList();
        if (league.Count == 0) {
            return null;
        }
        // A tie does not move anyone.
        List<StaffLeagueRoleDto> others = league
            .Where(l => l.ClubId != _data.ClubId).ToList();
        // The total is always the other clubs plus one, whether or not the league rows include
        // this club. For example, with 19 other clubs and 4 of them strictly higher, the result is
        // 5th of 20.
        return (1 + others.Count(l => l.BestRoleCa > roleCa), others.Count + 1);
    }

    /// <summary>True when a staff member is on the shortlist and active.</summary>
    public bool IsActiveTarget(long staffId) =>
        plans.Plan.Targets.Any(t => t.StaffId == staffId && t.Active);

    /// <summary>How many shortlisted people have a row to show.</summary>
    public int ShortlistCount => plans.Plan.Targets.Count(t => _targetRows.ContainsKey(t.StaffId));

    /// <summary>The roles the shortlist covers, in department page order.</summary>
    public IReadOnlyList<StaffRole> ShortlistRoles => StaffDepartments.All
        .SelectMany(d => d.RoleKeys)
        .Where(k => plans.Plan.Targets.Any(t => t.RoleKey == k && _targetRows.ContainsKey(t.StaffId)))
        .Select(k => StaffRoles.Find(k)!)
        .ToList();

    /// <summary>One role's shortlist in saved order, each row with its figure on the role's column and its rank against the league.</summary>
    public IReadOnlyList<StaffPlannerTargetView> ShortlistFor(string roleKey) {
        StaffRole? role = StaffRoles.Find(roleKey);
        if (role is null) {
            return [];
        }
        HashSet<int> activeSeen = [];
        List<StaffPlannerTargetView> views = [];
        // Each target is ranked against its own side's league comparison.
        foreach (StaffPlanTarget target in plans.Plan.Targets
            .Where(t => t.RoleKey == roleKey && _targetRows.ContainsKey(t.StaffId)))
        {
            StaffRow row = Shown(_targetRows[target.StaffId]);
            int? value = StaffColumns.Value(row, role.Column) as int?;
            (int Rank, int Of)? rank = value is null ? null
                : RankAmongLeague(roleKey, value.Value, target.Side);
            // Only the first active target per side counts.
            bool counts = target.Active && activeSeen.Add(target.Side);
            views.Add(new StaffPlannerTargetView(row, target, value, rank, counts));
        }
        return views;
    }

    /// <summary>Move a target a step in the group's order and save.</summary>
    public Task MoveTargetAsync(long staffId, int delta) =>
        ChangePlanAsync(key => plans.MoveTargetAsync(key, staffId, delta));

    /// <summary>Switch a target's active flag and save.</summary>
    public Task SetTargetActiveAsync(long staffId, bool active) =>
        ChangePlanAsync(key => plans.ChangeTargetAsync(key, staffId,
            t => t.Active = active));

    /// <summary>Move a target to the chosen squad's backroom (an unknown side falls back to the first squad) and save.</summary>
    public Task SetTargetSideAsync(long staffId, int side) =>
        ChangePlanAsync(key => plans.ChangeTargetAsync(key, staffId,
            t => t.Side = Squads.Any(s => s.Side == side) ? side : 0));

    private async Task ChangePlanAsync(Func<string, Task> change) {
        CareerHandle? career = _loaded;
        if (career is null) {
            return;
        }
        // Every plan change is saved before the page is rebuilt. The rebuild reads the plan, so
        // ranks and targets reflect the saved change.
        await change(career.Key);
        Rebuild();
    }

    // --- per-role league comparison -------------------------------------

    /// <summary>The league half of a role's comparison panel, best first, with the role's targets and candidate marked where they rank; one not found among the league's rows gets a line of its own.</summary>
    public IReadOnlyList<StaffLeagueLine> LeagueLines(StaffPlannerRoleView view,
        StaffRow? candidate = null) {
        ArgumentNullException.ThrowIfNull(view);
        // League rows get order 0 and added lines get order 1, so on an equal figure the league's
        // own row sorts above an added person. The rank labels come from the league list's
        // best-first order, before any lines are added.
        List<(int Ca, int Order, StaffLeagueLine Line)> lines = view.League
            .Select((l, i) => (l.BestRoleCa, 0, new StaffLeagueLine(
                (i + 1).ToString(CultureInfo.InvariantCulture), l.ClubName, l.BestName,
                l.BestRoleCa, l.ClubId == ClubId ? StaffLeagueMark.Own : StaffLeagueMark.None, null)))
            .ToList();

        // Marks the league row the person already tops, or adds a line for
        // them at their own figure on the role's column.
        void Mark(StaffRow row, StaffLeagueMark mark, string what) {
            StaffLeagueRoleDto? match = view.League.FirstOrDefault(x =>
                x.ClubId == row.ClubId && x.BestName == row.Name);
            // A person who is the best at their club for this role reuses that club's league line
            // instead of adding a duplicate. -1 means no match, which falls through to adding a
            // line.
            int ours = match is null ? -1
                : lines.FindIndex(l => l.Order == 0 && l.Line.Club == match.ClubName);
            if (ours >= 0) {
                (int Ca, int Order, StaffLeagueLine Line) hit = lines[ours];
                lines[ours] = (hit.Ca, hit.Order, hit.Line with { Mark = mark, Title = what });
                return;
            }
            // A person with no figure on the role's column gets no line at all, because there is
            // nothing to place them by.
            if (StaffColumns.Value(row, view.Role.Column) is not int figure) {
                return;
            }
            (int Rank, int Of)? rank = RankAmongLeague(view.Role.Key, figure);
            lines.Add((figure, 1, new StaffLeagueLine(
                rank is null ? "" : StaffPlannerRoleView.Ordinal(rank.Value.Rank),
                row.ClubName ?? "No contract", row.Name, figure, mark,
                rank is null ? what
                    : $"{what}: would rank {StaffPlannerRoleView.Ordinal(rank.Value.Rank)} of {rank.Value.Of}")));
        }

        foreach (StaffRow t in view.Targets) {
            Mark(t, StaffLeagueMark.Target, t.StaffId == view.TopTarget?.StaffId
                ? "Your top target" : "Shortlisted");
        }
        // The compared candidate, unless it is one of the role's targets.
        if (candidate is not null && view.Targets.All(t => t.StaffId != candidate.StaffId)) {
            Mark(candidate, StaffLeagueMark.Candidate, "This candidate");
        }
        return lines.OrderByDescending(l => l.Ca).ThenBy(l => l.Order)
            .Select(l => l.Line).ToList();
    }

    /// <summary>The note under a candidate's header, or empty when there is nothing to flag: "caps at" the potential ability when it is below their figure on the role.</summary>
    public string CapNote(StaffRow person, StaffPlannerRoleView role) {
        ArgumentNullException.ThrowIfNull(person);
        ArgumentNullException.ThrowIfNull(role);
        // The non-cheat format hides ability, so no cap is shown.
        if (IsNonCheat) {
            return string.Empty;
        }
        if (StaffColumns.Value(person, role.Role.Column) is not int ca) {
            return string.Empty;
        }
        // A potential ability of 0 or less is treated as unknown and never produces a note.
        return person.PotentialAbility is int pa && pa > 0 && pa < ca
            ? $"caps at {pa}"
            : string.Empty;
    }

    // --- kept -----------------------------------------------------------

    /// <summary>True when the staff member is on the keep-an-eye-on list.</summary>
    public bool IsKept(long staffId) => plans.Plan.Kept.Contains(staffId);

    /// <summary>Put someone on the keep-an-eye-on list, or take them off, and save.</summary>
    /// <summary>
    /// Sets the staff search up for finding someone better at a role: its filters cleared and the
    /// role searched for, sorted by the role's own column, and a reload asked for.
    /// </summary>
    public async Task PrepareFindBetterAsync(string roleKey) {
        search.ClearAllFilters();
        await search.UseRoleAsync(StaffRoles.Find(roleKey)?.Label ?? StaffSearchViewModel.AnyRole);
        search.RequestReload();
    }

    public Task SetKeptAsync(long staffId, bool kept) =>
        ChangePlanAsync(key => plans.UpdateAsync(key, plan => {
            // Removing first means that marking someone as kept twice still leaves a single entry.
            plan.Kept.Remove(staffId);
            if (kept) {
                plan.Kept.Add(staffId);
            }
        }));

    /// <summary>The contract urgency of a kept row; 0 for a row that is not kept.</summary>
    public int KeptUrgency(StaffRow? row) => row is not null && IsKept(row.StaffId)
        ? ContractUrgency(row) : 0;

    /// <summary>Urgency of a contract against a game date: two within a year, one within two, else none; nothing when either date is unknown or the contract has already run out.</summary>
    public static int ContractUrgency(string? expiry, string gameDate) {
        // A contract that has already run out reads as none, not as urgent.
        if (Date(expiry) is not { } due
            || Date(gameDate) is not { } game || due < game) {
            return 0;
        }
        // The boundaries are inclusive and the checks run in order. For example, from a game date
        // of 2024-07-01, an expiry of 2025-07-01 is urgent (2), 2026-07-01 is a warning (1), and
        // 2026-07-02 is none (0). An expiry on the game date itself is still urgent.
        return due <= game.AddMonths(ContractUrgentMonths) ? 2
            : due <= game.AddMonths(ContractWarningMonths) ? 1 : 0;
    }

    /// <summary>A row's own contract against this plan's game date.</summary>
    public int ContractUrgency(StaffRow? row) => ContractUrgency(row?.ContractExpiryDate, GameDate);

    /// <summary>A save date, or null when it is missing, unreadable or in 1900 or before.</summary>
    private static DateOnly? Date(string? text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly date) && date.Year > 1900
                ? date : null;

    // --- ability figures ------------------------------------------------
    /// <summary>How the ability figures are shown. Switching re-renders the figures already on the page.</summary>
    public FigureFormat Figures {
        get;
        set {
            ArgumentNullException.ThrowIfNull(value);
            // Setting the same format instance again raises no change.
            if (ReferenceEquals(field, value)) {
                return;
            }
            field = value;
            RaiseChanged();
        }
    } = FigureFormat.Full;

    /// <summary>True when the current figure format is the non-cheat one.</summary>
    public bool IsNonCheat => Figures.IsNonCheat;

    /// <summary>The shown text for a figure.</summary>
    public string RoleCaText(int? value) => Figures.RoleCa(value);

    /// <summary>The shown text for a figure held in an <see cref="object"/> slot.</summary>
    public string RoleCaText(object? value) => Figures.RoleCa(value);

    /// <summary>A row's shown attribute compared with the same person now, as " (+n)" or " (-n)": empty when ability is not shown, projection is off, the person or either value is unknown, or nothing changed.</summary>
    public string Delta(StaffRow? shown, Func<StaffRow, int?> value) {
        ArgumentNullException.ThrowIfNull(value);
        // Compares the shown row with the unprojected one. For example, 120 today and 126
        // projected gives " (+6)", and 130 and 127 gives " (-3)".
        if (!Figures.ShowsAbility || shown is null || ProjectionSeasons == 0
            || Today(shown.StaffId) is not { } now
            || value(shown) is not { } after || value(now) is not { } before
            || after == before) {
            return string.Empty;
        }
        // A negative difference already carries its own minus sign.
        return after > before ? $" (+{after - before})" : $" ({after - before})";
    }

    /// <summary>Set the wage ceiling, or clear it with null or a value of 0 or less; nothing happens while no career is open.</summary>
    public async Task SetWageCapAsync(long? cap) {
        if (_loaded is not { } career) {
            return;
        }
        await plans.UpdateAsync(career.Key, plan =>
            plan.WageCap = cap is > 0 ? cap : null);
        RaiseChanged();
    }

    /// <summary>Take a staff member off the shortlist and save.</summary>
    public async Task RemoveTargetAsync(long staffId) {
        if (_loaded is not { } career) {
            return;
        }
        await plans.RemoveTargetAsync(career.Key, staffId);
        Rebuild();
    }
}
