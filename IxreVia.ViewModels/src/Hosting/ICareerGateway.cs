/*
 * Defines the asynchronous read calls the view models make against a career, each taking a career
 * key and a cancellation token. The first thirteen members have no body and must be implemented.
 * The rest have default bodies that return null, an empty list or an Empty DTO without doing any
 * work. An implementation that leaves those out makes the matching data look absent rather than
 * failing.
 */
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Holiday;
using IxreVia.Contracts.Players;
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Hosting;

public interface ICareerGateway
{
    Task<CareerSearchContextDto> SearchContextAsync(string careerKey, CancellationToken ct = default);
    Task<PlayerPage> SearchPlayersAsync(string careerKey, PlayerSearchRequest request, CancellationToken ct = default);
    Task<PlayerChartResponse> ChartPlayersAsync(string careerKey, PlayerChartRequest request, CancellationToken ct = default);
    Task<SeasonStatsPage> SearchSeasonStatsAsync(string careerKey, SeasonStatsSearchRequest request, CancellationToken ct = default);
    Task<SeasonStatChartResponse> ChartSeasonStatsAsync(string careerKey, SeasonStatChartRequest request, CancellationToken ct = default);
    Task<SquadDto> SquadAsync(string careerKey, CancellationToken ct = default);
    Task<SquadScoresResponse> SquadScoresAsync(string careerKey, IReadOnlyList<long> uniqueIds, CancellationToken ct = default);
    Task<IReadOnlyList<long>> ShortlistedPlayerIdsAsync(string careerKey, bool includeFolder = true, CancellationToken ct = default);
    Task<IReadOnlyList<ImportedCompetition>> CompetitionsAsync(string careerKey, CancellationToken ct = default);
    Task<IReadOnlyList<ManagerTrophyDto>> TrophiesAsync(string careerKey, CancellationToken ct = default);
    Task<IReadOnlyList<SavedTacticChoice>> SavedTacticsAsync(string careerKey, CancellationToken ct = default);
    Task<StaffSearchContextDto> StaffContextAsync(string careerKey, CancellationToken ct = default);
    Task<StaffPage> SearchStaffAsync(string careerKey, StaffSearchRequest request, CancellationToken ct = default);

    /// <summary>
    /// Callers must treat null as no data, because nothing is fetched unless an implementation
    /// overrides this.
    /// </summary>
    public Task<LeagueEffectiveCaDto?> LeagueEffectiveCaAsync(string careerKey, long clubId, CancellationToken ct = default) =>
        Task.FromResult<LeagueEffectiveCaDto?>(null);

    /// <summary>
    /// Defaults to an empty array, so a gateway that does not override this reports no slots for
    /// any tactic index.
    /// </summary>
    public Task<IReadOnlyList<SavedTacticSlotDto>> SavedTacticSlotsAsync(string careerKey, int tacticIndex, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SavedTacticSlotDto>>(Array.Empty<SavedTacticSlotDto>());

    /// <summary>
    /// Returns the shared Empty projection whatever staff id is passed.
    /// </summary>
    public Task<StaffProjectionDto> StaffProjectionAsync(string careerKey, long staffId, CancellationToken ct = default) =>
        Task.FromResult(StaffProjectionDto.Empty);

    public Task<StaffPlannerDto> StaffPlannerAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult(StaffPlannerDto.Empty);

    /// <summary>
    /// The four managed-club money members default to null, which is not the same as a real amount
    /// of zero.
    /// </summary>
    public Task<long?> ManagedClubBalanceAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<long?>(null);

    public Task<long?> ManagedClubTransferBudgetAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<long?>(null);

    /// <summary>
    /// Null here, unlike an empty list, means no move data was supplied at all.
    /// </summary>
    public Task<IReadOnlyList<ClubMoveDto>?> ManagedClubMovesAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ClubMoveDto>?>(null);

    public Task<long?> ManagedClubWageBillAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<long?>(null);

    public Task<long?> ManagedClubWageBudgetAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<long?>(null);

    /// <summary>
    /// Defaults to null, so holiday data comes only from an overriding implementation.
    /// </summary>
    public Task<HolidayWorldDto?> HolidayAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<HolidayWorldDto?>(null);
}
