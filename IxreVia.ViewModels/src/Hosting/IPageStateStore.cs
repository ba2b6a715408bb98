/*
 * Loads and saves page state for the view models, one career at a time. Squad planner and
 * competition tracker state must be implemented. Regen watcher, hub alerts, ambitions and season
 * review are raw JSON strings whose default bodies read null and save nothing. Staff planner state
 * also has defaults that store nothing.
 */
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Hosting;

public interface IPageStateStore
{
    Task<SquadPlannerStateDto> SquadPlannerAsync(string careerKey, CancellationToken ct = default);
    Task<SquadPlannerStateDto> SaveSquadPlannerAsync(string careerKey, SaveSquadPlannerStateRequest request, CancellationToken ct = default);
    Task<CompetitionTrackerStateDto> CompetitionTrackerAsync(string careerKey, CancellationToken ct = default);
    Task<CompetitionTrackerStateDto> SaveCompetitionTrackerAsync(string careerKey, SaveCompetitionTrackerStateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Null means there is no stored JSON, and the default never has anything to return.
    /// </summary>
    public Task<string?> RegenWatcherAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    public Task SaveRegenWatcherAsync(string careerKey, string json, CancellationToken ct = default) =>
        Task.CompletedTask;

    public Task<string?> HubAlertsAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    public Task SaveHubAlertsAsync(string careerKey, string json, CancellationToken ct = default) =>
        Task.CompletedTask;

    public Task<string?> AmbitionsAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    public Task SaveAmbitionsAsync(string careerKey, string json, CancellationToken ct = default) =>
        Task.CompletedTask;

    public Task<string?> SeasonReviewAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult<string?>(null);

    public Task SaveSeasonReviewAsync(string careerKey, string json, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>
    /// The default state is an empty JSON object at version 0, with DateTime.MinValue as its
    /// timestamp.
    /// </summary>
    public Task<StaffPlannerStateDto> StaffPlannerAsync(string careerKey, CancellationToken ct = default) =>
        Task.FromResult(new StaffPlannerStateDto("{}", 0L, DateTime.MinValue));

    /// <summary>
    /// Echoes the request JSON with KnownVersion plus one and the current UTC time but keeps
    /// nothing. A later StaffPlannerAsync call therefore still returns version 0.
    /// </summary>
    public Task<StaffPlannerStateDto> SaveStaffPlannerAsync(string careerKey, SaveStaffPlannerStateRequest request, CancellationToken ct = default) =>
        Task.FromResult(new StaffPlannerStateDto(request.Json, request.KnownVersion + 1L, DateTime.UtcNow));
}
