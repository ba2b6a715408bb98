/*
 * Gives the view model tests in-memory versions of the career, gateway, page-store and settings
 * interfaces, built from fixed data. SquadData.Player builds one player's row, squad member and
 * scores from an id, name, ability and position. SquadData.Gateway gathers such tuples into a
 * FixedGateway, which answers squad, search and score calls from them. VersionedPages keeps one
 * plan with a counter, so tests can see which version each save claimed and whether it was taken,
 * and can hold saves open to test overlapping edits. Calls these tests do not expect throw
 * NotSupportedException.
 */
using System.Text.Json;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Holiday;
using IxreVia.Contracts.Players;
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;

namespace Program.Tests.ViewModels;

// In-test hosts for the view models: a career that is open, a gateway over fixed DTOs, a page
// store that versions what it keeps, and settings held as JSON text.

sealed class OpenCareer : ICareerContext
{
    /// <summary>
    /// One fixed handle, returned as is by EnsureLoadedAsync, so every view model built over this
    /// context sees the same career key.
    /// </summary>
    public CareerHandle Current { get; } = new("career:1", 1, "Test save", true, null, new DateOnly(2026, 1, 10));
    /// <summary>
    /// Handlers are discarded on add, so Changed never fires.
    /// </summary>
    public event Action? Changed { add { } remove { } }
    public Task<CareerHandle> EnsureLoadedAsync() => Task.FromResult(Current);
}

/// <summary>A club's squad with rows and scores; a player's ids are the only search it answers.</summary>
sealed class FixedGateway(SquadDto squad, IReadOnlyList<PlayerRow> rows, IReadOnlyList<SquadPlayerScoresDto> scores) : ICareerGateway
{
    public Task<SquadDto> SquadAsync(string careerKey, CancellationToken ct = default) => Task.FromResult(squad);

    public Task<PlayerPage> SearchPlayersAsync(string careerKey, PlayerSearchRequest request, CancellationToken ct = default)
    {
        // Only the filter's unique ids are honoured; with no ids the set is empty and the page has
        // no rows, whatever else the request asks for.
        var wanted = request.Filter.UniqueIds?.ToHashSet() ?? [];
        var found = rows.Where(r => wanted.Contains(r.UniqueId)).ToList();
        // Skip and Take are echoed back but not applied, and the total is the match count; for
        // example, ids {1, 3} give two rows and a total of 2.
        return Task.FromResult(new PlayerPage(found, found.Count, request.Skip, request.Take));
    }

    /// <summary>
    /// Returns only the scores whose ids were asked for, in the fixed list's order rather than the
    /// order of uniqueIds.
    /// </summary>
    public Task<SquadScoresResponse> SquadScoresAsync(string careerKey, IReadOnlyList<long> uniqueIds, CancellationToken ct = default) =>
        Task.FromResult(new SquadScoresResponse(scores.Where(s => uniqueIds.Contains(s.UniqueId)).ToList()));

    /// <summary>
    /// No players are shortlisted and, just below, no tactics are saved, so views that read these
    /// get empty lists.
    /// </summary>
    public Task<IReadOnlyList<long>> ShortlistedPlayerIdsAsync(string careerKey, bool includeFolder = true, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<long>>([]);

    public Task<IReadOnlyList<SavedTacticChoice>> SavedTacticsAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SavedTacticChoice>>([]);

    /// <summary>
    /// The calls from here down throw, so a test that reaches one fails at once.
    /// </summary>
    public Task<CareerSearchContextDto> SearchContextAsync(string careerKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<PlayerChartResponse> ChartPlayersAsync(string careerKey, PlayerChartRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<SeasonStatsPage> SearchSeasonStatsAsync(string careerKey, SeasonStatsSearchRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<SeasonStatChartResponse> ChartSeasonStatsAsync(string careerKey, SeasonStatChartRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ImportedCompetition>> CompetitionsAsync(string careerKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<ManagerTrophyDto>> TrophiesAsync(string careerKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<StaffSearchContextDto> StaffContextAsync(string careerKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<StaffPage> SearchStaffAsync(string careerKey, StaffSearchRequest request, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Keeps the squad plan with a version, refusing a save made against an older one.</summary>
sealed class VersionedPages : IPageStateStore
{
    /// <summary>
    /// Starts with no plan text and version 0, which is the version a first save has to claim to be
    /// accepted.
    /// </summary>
    public string Json { get; set; } = string.Empty;
    public long Version { get; set; }
    /// <summary>
    /// Every save attempt appends the version it claimed, refused ones included, in call order.
    /// </summary>
    public List<long> KnownVersions { get; } = [];

    /// <summary>While set and not yet completed, a save stays in flight.</summary>
    public TaskCompletionSource? Hold { get; set; }

    /// <summary>
    /// Reads return whatever plan and version are current, with no version check.
    /// </summary>
    public Task<SquadPlannerStateDto> SquadPlannerAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult(new SquadPlannerStateDto(Json, Version, DateTime.UtcNow));

    public async Task<SquadPlannerStateDto> SaveSquadPlannerAsync(string careerKey, SaveSquadPlannerStateRequest request, CancellationToken ct = default)
    {
        // Recorded before the wait and the check, so an attempt that is held or refused still
        // shows up.
        KnownVersions.Add(request.KnownVersion);
        // Hold is never cleared, so once it has completed, later saves pass straight through; the
        // version check runs after the wait, against the version current at release.
        if (Hold is { } hold) await hold.Task;
        // A stale claim changes nothing: with Version at 2, a save claiming 1 throws a conflict,
        // and both Json and Version stay as they were.
        if (request.KnownVersion != Version)
            throw new GatewayException("The plan has moved on.", IsConflict: true);
        Json = request.Json;
        // An accepted save claiming 0 leaves Version at 1, which the returned state hands back for
        // the next save to claim.
        Version++;
        return new SquadPlannerStateDto(Json, Version, DateTime.UtcNow);
    }

    public Task<CompetitionTrackerStateDto> CompetitionTrackerAsync(string careerKey, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<CompetitionTrackerStateDto> SaveCompetitionTrackerAsync(string careerKey, SaveCompetitionTrackerStateRequest request, CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>Settings as JSON text per key, read back the way the app's settings files are.</summary>
sealed class JsonSettings : IUserSettings
{
    public Dictionary<string, string> Values { get; } = [];

    public Task<T?> GetAsync<T>(string key) => Task.FromResult(Get<T>(key));
    /// <summary>
    /// A missing key gives default(T), not an error.
    /// </summary>
    public T? Get<T>(string key) => Values.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : default;

    public Task<bool> SetAsync<T>(string key, T value)
    {
        // Overwrites any earlier value for the key and always reports success.
        Values[key] = JsonSerializer.Serialize(value);
        return Task.FromResult(true);
    }
}

/// <summary>Squad players: a row, a member and this season's scores at one slot position.</summary>
static class SquadData
{
    public static (SquadMemberDto Member, PlayerRow Row, SquadPlayerScoresDto Scores) Player(long id, string name, int ca, string positionTypeName)
    {
        // Age is 25 and potential is ability plus 10 for every player, so players differ only by
        // id, name, ability and position.
        var row = new PlayerRow { UniqueId = id, Name = name, Age = 25, CurrentAbility = ca, PotentialAbility = ca + 10, PositionSummary = positionTypeName };
        var member = new SquadMemberDto(id, name, 25, positionTypeName, null, "Regular Starter", ca, ca + 10, "First Team");
        // One score entry, for the player's own position type, with the ability as one of its
        // values; the other figures are the same for every player.
        var position = new SquadPositionScoresDto(positionTypeName, positionTypeName, 90, 14, 12, ca,
            new Dictionary<string, double>(), new Dictionary<string, double>());
        var reading = new SquadPerspectiveScoresDto(ca, false, new Dictionary<string, int>(), [position]);
        // The same reading is passed for both perspectives.
        return (member, row, new SquadPlayerScoresDto(id, reading, reading));
    }

    /// <summary>
    /// Members, rows and scores keep the order of the tuples given, and the squad id and name are
    /// the same for every gateway.
    /// </summary>
    public static FixedGateway Gateway(params (SquadMemberDto Member, PlayerRow Row, SquadPlayerScoresDto Scores)[] players) =>
        new(new SquadDto(7, "Test FC", players.Select(p => p.Member).ToList()),
            players.Select(p => p.Row).ToList(), players.Select(p => p.Scores).ToList());
}
