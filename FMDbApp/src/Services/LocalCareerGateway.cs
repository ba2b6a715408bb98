/*
 * Serves one career's data from the local player database to callers of the gateway interface.
 * Each call runs a synchronous read on a thread-pool task through Guard, which passes
 * GatewayException and cancellation through and wraps every other failure in a GatewayException.
 * Most calls first run Open so the database is ensured open, and a null from a read is usually
 * replaced by an empty result. The squad view merges imported squad players, loaned-out players
 * and agreed incomings, keeping each unique id once. Squad scoring feeds current and, when
 * supported, projected attribute rows into the shared score sheet.
 */
using IxreVia.ViewModels.Hosting;
using FMDatabase;
using FMPlayerDb;
using FMPlayerDb.Pages;
using FMScoring;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Holiday;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Players;
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;
using IxreVia.Application.Squad;

namespace FMDbApp.Services;

/// <summary>
/// Career gateway over the local <see cref="PlayerDatabaseService"/>: paging, sorting
/// and filtering are done by the database.
/// </summary>
public sealed class LocalCareerGateway : ICareerGateway
{
    private readonly PlayerDatabaseService _db;
    private readonly SquadScoreSheet _sheet;
    private readonly ShortlistService _shortlists;

    public LocalCareerGateway(PlayerDatabaseService database, SquadScoreSheet sheet, ShortlistService shortlists)
    {
        _db = database;
        _sheet = sheet;
        _shortlists = shortlists;
    }

    /// <summary>
    /// Assembles the search screen's context from the open database; the role-fit model is the
    /// MatchEngineRoleFitModel metadata value, or null when that key is absent.
    /// </summary>
    public Task<CareerSearchContextDto> SearchContextAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return new CareerSearchContextDto(
                _db.PlayerCount,
                _db.Nations().Select(n => new NationOptionDto(n.Id, n.Name)).ToArray(),
                _db.Seasons(),
                _db.SupportsProjectedAttributes,
                Array.Empty<string>(),
                _db.SaveLabel,
                _db.SeasonStatRowCount(),
                _db.KnowsLoadedLeagues(),
                _db.Leagues(),
                // Selectable traits are the ones FMDatabase actually decodes; the search
                // picker isn't a bit editor.
                TraitNames.Identified.Select(t => new TraitOptionDto(t.Bit, t.Name)).ToArray(),
                _db.ReadMeta().GetValueOrDefault("MatchEngineRoleFitModel"));
        }, ct);

    public Task<PlayerPage> SearchPlayersAsync(
        string careerKey, PlayerSearchRequest request, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // A null filter or sort becomes an empty filter or no sort keys, and paging is
            // clamped: Skip -5 and Take 0 become 0 and 1, so a page is always requested.
            return _db.Query(
                request.Filter ?? new PlayerFilter(), request.Sort ?? [],
                Math.Max(0, request.Skip), Math.Max(1, request.Take), request.Columns);
        }, ct);

    public Task<PlayerChartResponse> ChartPlayersAsync(
        string careerKey, PlayerChartRequest request, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // A null read becomes an empty response with zero counts.
            return _db.Read(q => q.ReadPlayerChartPoints(request))
                ?? new PlayerChartResponse([], 0, 0, false);
        }, ct);

    /// <summary>
    /// QuerySeasonStats takes the page size before the offset, unlike Query above; both are clamped
    /// the same way, and a null read becomes an empty page.
    /// </summary>
    public Task<SeasonStatsPage> SearchSeasonStatsAsync(
        string careerKey, SeasonStatsSearchRequest request, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // Only the first sort key is applied.
            return _db.Read(q => q.QuerySeasonStats(
                request.Filter ?? new SeasonStatsFilter(), request.Sort?.FirstOrDefault(),
                Math.Max(1, request.Take), Math.Max(0, request.Skip)))
                    ?? new SeasonStatsPage([], 0);
        }, ct);

    public Task<SeasonStatChartResponse> ChartSeasonStatsAsync(
        string careerKey, SeasonStatChartRequest request, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return _db.Read(q => q.ReadChartPoints(request))
                ?? new SeasonStatChartResponse([], 0, 0, false);
        }, ct);

    public Task<SquadDto> SquadAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            var all = _db.ReadSquadPlayers();
            // Grouping by managed club decides the id and label: exactly one group supplies both,
            // otherwise the id falls back to the database's managed club id.
            var managed = all.GroupBy(p => p.ManagedClubId).ToArray();
            var meta = _db.ReadMeta();

            long clubId = managed.Length == 1 ? managed[0].Key : _db.ManagedClubId();
            // With no squad rows the label is the SaveManagedClub metadata value or empty; with
            // two or more clubs it is a fixed text.
            string label = managed.Length == 1 ? managed[0].First().ManagedClubShortName
                : managed.Length == 0 ? (meta.TryGetValue("SaveManagedClub", out var recorded) ? recorded : "")
                : "Multiple managed clubs";

            // Maps each club and team code to that side's team order and display name, so a
            // player's available-for code can be turned into a side name.
            var sides = all.GroupBy(p => (p.ManagedClubId, p.TeamCode))
                .ToDictionary(g => g.Key, g => (g.First().TeamOrder, g.First().DisplayName));
            // The lowest TeamOrder in each club marks its first team.
            var firstTeamOrder = all.GroupBy(p => p.ManagedClubId).ToDictionary(g => g.Key, g => g.Min(p => p.TeamOrder));
            // Null for players outside the first team or without an available-for code; otherwise
            // the other side's name, or an empty string when the code is the player's own team or
            // unknown. A first-team player in A, available for known side B, gets B's name.
            string? SideOf(ImportedSquadPlayer p)
            {
                if (p.TeamOrder != firstTeamOrder[p.ManagedClubId] || p.AvailableForTeamCode is not { } available)
                    return null;
                return available != p.TeamCode && sides.TryGetValue((p.ManagedClubId, available), out var side)
                    ? side.DisplayName : "";
            }
            var members = all.Select(p => new SquadMemberDto(
                p.Player.UniqueId, p.Player.Name, p.Player.Age, p.Player.PositionSummary,
                p.Player.SquadNumber, p.Player.SquadStatusName,
                p.Player.CurrentAbility, p.Player.PotentialAbility, p.DisplayName, null, SideOf(p))).ToList();

            // HashSet.Add returns false for an id already present, so the filters below skip loan
            // and incoming rows for players already listed while recording new ids.
            var listed = members.Select(p => p.UniqueId).ToHashSet();
            // A non-positive club id skips the loan and incoming reads; a null read counts as
            // empty.
            var onLoan = clubId <= 0 ? [] : _db.Read(q => q.ReadLoanedOut(clubId)) ?? [];
            // Loanees show as "On loan" with the loan club, preferring LoanClub over LoanClubName.
            members.AddRange(onLoan.Where(l => listed.Add(l.UniqueId)).Select(l =>
                new SquadMemberDto(
                    l.UniqueId, l.Name, l.Age, l.PositionSummary, l.SquadNumber,
                    l.SquadStatusName, l.CurrentAbility, l.PotentialAbility, "On loan", l.LoanClub ?? l.LoanClubName)));

            // Agreed incomings carry the date they arrive.
            var incoming = clubId <= 0 ? [] : _db.Read(q => q.ReadIncoming(clubId)) ?? [];
            // Incomings have no squad number or status and carry their Joining value.
            members.AddRange(incoming.Where(i => listed.Add(i.Row.UniqueId)).Select(i =>
                new SquadMemberDto(
                    i.Row.UniqueId, i.Row.Name, i.Row.Age, i.Row.PositionSummary, null,
                    null, i.Row.CurrentAbility, i.Row.PotentialAbility, "Incoming",
                    i.Row.Club ?? i.Row.ClubName, null, i.Joining)));
            // The transfer budget is parsed from the save metadata.
            return new SquadDto(clubId, label, members, SaveMetaKeys.ReadTransferBudget(meta));
        }, ct);

    public Task<SquadScoresResponse> SquadScoresAsync(
        string careerKey, IReadOnlyList<long> uniqueIds, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // An empty id list returns at once without touching the database.
            if (uniqueIds.Count == 0)
                return new SquadScoresResponse([]);
            // Duplicate ids are dropped so Take equals the number of distinct players and one page
            // holds every match.
            var ids = uniqueIds.Distinct().ToArray();
            var rows = _db.Query(
                new PlayerFilter { UniqueIds = ids }, [], 0, ids.Length,
                SquadScoreSheet.CurrentColumns).Rows;
            // Projected rows are keyed by UniqueId for the sheet; without projected attribute
            // support an empty dictionary is passed.
            var projected = _db.SupportsProjectedAttributes
                ? _db.Query(
                    new PlayerFilter { UniqueIds = ids, UseProjectedAttributes = true },
                    [], 0, ids.Length, SquadScoreSheet.ProjectedColumns).Rows.ToDictionary(r => r.UniqueId)
                : [];
            // The sheet scores the current rows together with the projected rows and the projected
            // abilities of the same ids.
            return new SquadScoresResponse(_sheet.ScoreAll(rows, projected, _db.ProjectedAbilities(ids)));
        }, ct);

    public Task<LeagueEffectiveCaDto> LeagueEffectiveCaAsync(
        string careerKey, long clubId, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // Every scored position's key is sent, so the league figures cover each position.
            var keys = ScoredPositions.All.Select(p => p.Key).ToArray();
            return _db.Read(q => q.ReadLeagueEffectiveCa(clubId, keys))!;
        }, ct);

    /// <summary>
    /// Skips Open and reads only the shortlist service, widening each id to long.
    /// </summary>
    public Task<IReadOnlyList<long>> ShortlistedPlayerIdsAsync(
        string careerKey, bool includeFolder = true, CancellationToken ct = default) =>
        Guard<IReadOnlyList<long>>(() => _shortlists.AllPlayerIds(includeFolder).Select(id => (long)id).ToList(), ct);

    public Task<IReadOnlyList<ImportedCompetition>> CompetitionsAsync(
        string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return _db.ReadCompetitions();
        }, ct);

    public Task<IReadOnlyList<ManagerTrophyDto>> TrophiesAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return _db.Read(q => q.ReadManagerTrophies()) ?? [];
        }, ct);

    public Task<long?> ManagedClubBalanceAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            var club = _db.ManagedClubId();
            // Null when the balance read yields nothing.
            return _db.Read(q => q.ReadClubBalance(club));
        }, ct);

    public Task<IReadOnlyList<ClubMoveDto>?> ManagedClubMovesAsync(
        string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            // Null rather than an empty list signals a missing or empty SaveTransfersRead value,
            // so callers can tell unread transfers from no moves.
            Open();
            // Only once the save's transfers have been read.
            if (!_db.ReadMeta().TryGetValue("SaveTransfersRead", out var v)
                || v.Length == 0)
                return null;
            return _db.Read(q => q.ReadClubMoves());
        }, ct);

    /// <summary>The managed club's wage bill, when its headroom is at most a tenth of the total.</summary>
    public Task<long?> ManagedClubWageBillAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            var club = _db.ManagedClubId();
            var bill = _db.Read(q => q.ReadClubWageBill(club));
            // The bill (Item1) is returned only when ten times Item3 is at most Item2: Item2
            // 1,000,000 with Item3 90,000 gives 900,000, so the bill returns; Item3 150,000 gives
            // null.
            return bill is { } b && b.Item3 * 10 <= b.Item2
                ? b.Item1 : (long?)null;
        }, ct);

    /// <summary>The wage budget recorded in the save's metadata.</summary>
    public Task<long?> ManagedClubWageBudgetAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // Reads the budget from metadata alone, not from club rows.
            return SaveMetaKeys.ReadWageBudget(_db.ReadMeta());
        }, ct);

    /// <summary>
    /// The holiday view filed next to the database, via <see cref="SavePageDocumentsService.FiledHoliday"/>;
    /// null when there is no database file or nothing filed.
    /// </summary>
    public Task<HolidayWorldDto?> HolidayAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            // Does not call Open; it only needs the database path and a file at that path.
            var path = _db.DatabasePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            var view = SavePageDocumentsService.FiledHoliday(path);
            // Null when no holiday view is filed beside the database.
            return view is not null ? HolidayWorldDtoMapper.ToDto(view.Document) : null;
        }, ct);

    /// <summary>The transfer budget recorded in the save's metadata.</summary>
    public Task<long?> ManagedClubTransferBudgetAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return SaveMetaKeys.ReadTransferBudget(_db.ReadMeta());
        }, ct);

    /// <summary>Tactics saved in the career.</summary>
    public Task<IReadOnlyList<SavedTacticChoice>> SavedTacticsAsync(
        string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // A null read becomes an empty list.
            return _db.Read(q => q.SavedTactics()) ?? Array.Empty<SavedTacticChoice>();
        }, ct);

    public Task<IReadOnlyList<SavedTacticSlotDto>> SavedTacticSlotsAsync(
        string careerKey, int tacticIndex, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // tacticIndex is passed through as given; a null read becomes an empty list.
            return _db.Read(q => q.SavedTacticSlots(tacticIndex)) ?? Array.Empty<SavedTacticSlotDto>();
        }, ct);

    public Task<StaffSearchContextDto> StaffContextAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // The fallback context reports no staff data: zero counts, empty lists, StaffGame.None
            // and the current save label.
            return _db.Read(q => q.ReadStaffContext(_db.SaveLabel))
                ?? new StaffSearchContextDto(false, 0, [], [], _db.SaveLabel, StaffGame.None, null, null, null, false, null, false);
        }, ct);

    public Task<StaffPlannerDto> StaffPlannerAsync(string careerKey, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return _db.Read(q => q.ReadStaffPlanner()) ?? StaffPlannerDto.Empty;
        }, ct);

    public Task<StaffProjectionDto> StaffProjectionAsync(string careerKey, long staffId, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            return _db.Read(q => q.ReadStaffProjection(staffId)) ?? StaffProjectionDto.Empty;
        }, ct);

    public Task<StaffPage> SearchStaffAsync(
        string careerKey, StaffSearchRequest request, CancellationToken ct = default) =>
        Guard(() =>
        {
            Open();
            // Paging is clamped as for players, but the empty fallback page carries the request's
            // Skip and Take as given.
            return _db.Read(q => q.QueryStaff(
                request.Filter ?? new StaffFilter(), request.Sort ?? [],
                Math.Max(0, request.Skip), Math.Max(1, request.Take)))
                ?? new StaffPage([], 0, request.Skip, request.Take);
        }, ct);

    /// <summary>
    /// Every database read calls this first. A database that won't open surfaces its status line as
    /// a GatewayException.
    /// </summary>
    private void Open()
    {
        // EnsureOpen returning false turns the database's status line into the exception message,
        // so callers see why it failed.
        if (!_db.EnsureOpen())
            throw new GatewayException(_db.StatusLine);
    }

    /// <summary>
    /// Task.Run gets the token, so a call cancelled before the read starts never runs it; once
    /// started, the read itself does not check the token.
    /// </summary>
    private static async Task<T> Guard<T>(Func<T> read, CancellationToken ct)
    {
        // GatewayException is rethrown unchanged, so Open's status line is not wrapped twice, and
        // cancellation exceptions also pass through untouched.
        try { return await Task.Run(read, ct); }
        catch (GatewayException) { throw; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is wrapped with its message and its cause.
            throw new GatewayException(ex.Message, inner: ex);
        }
    }
}
