/*
 * Stores each career's page state as JSON files in a folder derived from the career key. The squad
 * planner, competition tracker and staff planner documents carry a version number, and a save is
 * refused unless the caller sends the version it last read. The regen watcher, hub alerts,
 * ambitions and season review are raw JSON strings saved with no version check. Reads treat a
 * missing or unreadable file as absent. Writes go to a temporary file that is then moved over the
 * real one. When no squad planner or tracker file exists yet, state is rebuilt from the legacy
 * SQLite database and from Preferences, but that rebuilt state is not written back.
 */
using System.Globalization;
using IxreVia.Contracts.Squad;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Squad;
using FMPlugin.Contracts;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace FMDbApp.Services;

/// <summary>The page-state operations shared by both apps.</summary>
public sealed class LocalPageStateStore(PlayerDatabaseService database) : IPageStateStore
{
    /// <summary>
    /// Used only by MigratePlanner, which asks it for the managed club id so it can choose which
    /// legacy plan to import.
    /// </summary>
    private PlayerDatabaseService database = database;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same options
    /// are used for reading and writing, so saved files round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
    private const string PlannerFile = "squad-planner.json";
    private const string TrackerFile = "competition-tracker.json";
    /// <summary>
    /// Legacy Preferences keys, read only by MigrateTracker when no tracker file exists.
    /// </summary>
    private const string LegacyTrackedKey = "competition-tracker.tracked";
    private const string LegacyTemplateKey = "competition-tracker.template";
    private const string StaffPlannerFile = "staff-planner.json";
    private const string RegenWatcherFile = "regen-watcher.json";
    private const string HubAlertsFile = "hub-alerts.json";
    private const string AmbitionsFile = "ambitions.json";
    private const string SeasonReviewFile = "season-review.json";

    public async Task<SquadPlannerStateDto?> SquadPlannerAsync(string careerKey, CancellationToken ct = default)
    {
        var saved = await ReadAsync<SquadPlannerStateDto>(careerKey, PlannerFile);
        // A missing or unreadable file leads to the migration below, which runs on the thread pool
        // because it opens SQLite. Its result is not saved, so the migration repeats on every load
        // until the first save. The version 0 it reports matches what a save expects when no file
        // exists.
        if (saved is not null)
        {
            return saved;
        }

        // Fall back to migration, in case the plugin's state has not been saved here yet.
        return new SquadPlannerStateDto(await Task.Run(() => MigratePlanner(careerKey), ct) ?? "{}", 0, DateTime.MinValue);
    }

    public async Task<SquadPlannerStateDto> SaveSquadPlannerAsync(string careerKey, SaveSquadPlannerStateRequest request, CancellationToken ct = default)
    {
        var current = await ReadAsync<SquadPlannerStateDto>(careerKey, PlannerFile);
        var currentVersion = current?.Version ?? 0;
        // Optimistic concurrency check. A missing or unreadable file counts as version 0. For
        // example, with the file at version 3, a request with KnownVersion 3 is stored as version
        // 4, while KnownVersion 2 throws a conflict and nothing is written.
        if (request.KnownVersion != currentVersion)
        {
            throw new GatewayException($"The planner state is at version {currentVersion}, not {request.KnownVersion}. Reload it first.", IsConflict: true);
        }

        var saved = new SquadPlannerStateDto(request.Json, currentVersion + 1, DateTime.UtcNow);
        await WriteAsync(careerKey, PlannerFile, saved);
        return saved;
    }

    public async Task<CompetitionTrackerStateDto?> CompetitionTrackerAsync(string careerKey, CancellationToken ct = default)
    {
        // The tracker migration comes only from Preferences. It yields null when they hold
        // nothing, and its version is 0, so a first save with KnownVersion 0 succeeds.
        return await ReadAsync<CompetitionTrackerStateDto>(careerKey, TrackerFile) ?? MigrateTracker();
    }

    public async Task<CompetitionTrackerStateDto> SaveCompetitionTrackerAsync(string careerKey, SaveCompetitionTrackerStateRequest request, CancellationToken ct = default)
    {
        var current = await ReadAsync<CompetitionTrackerStateDto>(careerKey, TrackerFile);
        var currentVersion = current?.Version ?? 0;
        if (request.KnownVersion != currentVersion)
        {
            throw new GatewayException($"The trophy challenge is at version {currentVersion}, not {request.KnownVersion}. Reload it first.", IsConflict: true);
        }

        // A null template becomes an empty string and null ids become an empty list. CustomNames
        // is stored exactly as the request gives it, including null.
        var saved = new CompetitionTrackerStateDto(request.TemplateKey ?? string.Empty, request.TrackedCompetitionIds ?? [], request.CustomNames, currentVersion + 1, DateTime.UtcNow);
        await WriteAsync(careerKey, TrackerFile, saved);
        return saved;
    }

    public async Task<string?> RegenWatcherAsync(string careerKey, CancellationToken ct = default)
    {
        // The raw string is wrapped in a one-property record before it is written. The hub alerts,
        // ambitions and season review files below use the same wrapper, each in its own file, and
        // the last write wins.
        var state = await ReadAsync<RegenWatcherState>(careerKey, RegenWatcherFile);
        return state?.Json;
    }

    public async Task SaveRegenWatcherAsync(string careerKey, string json, CancellationToken ct = default)
    {
        await WriteAsync(careerKey, RegenWatcherFile, new RegenWatcherState(json));
    }


    public async Task<string?> HubAlertsAsync(string careerKey, CancellationToken ct = default)
        => (await ReadAsync<RegenWatcherState>(careerKey, HubAlertsFile))?.Json;

    public async Task SaveHubAlertsAsync(string careerKey, string json, CancellationToken ct = default)
        => await WriteAsync(careerKey, HubAlertsFile, new RegenWatcherState(json));

    public async Task<string?> AmbitionsAsync(string careerKey, CancellationToken ct = default)
        => (await ReadAsync<RegenWatcherState>(careerKey, AmbitionsFile))?.Json;

    public async Task SaveAmbitionsAsync(string careerKey, string json, CancellationToken ct = default)
        => await WriteAsync(careerKey, AmbitionsFile, new RegenWatcherState(json));

    public async Task<string?> SeasonReviewAsync(string careerKey, CancellationToken ct = default)
        => (await ReadAsync<RegenWatcherState>(careerKey, SeasonReviewFile))?.Json;

    public async Task SaveSeasonReviewAsync(string careerKey, string json, CancellationToken ct = default)
        => await WriteAsync(careerKey, SeasonReviewFile, new RegenWatcherState(json));

    public async Task<StaffPlannerStateDto?> StaffPlannerAsync(string careerKey, CancellationToken ct = default)
    {
        var saved = await ReadAsync<StaffPlannerStateDto>(careerKey, StaffPlannerFile);
        // Unlike the squad planner, there is no legacy source here; an absent file yields an empty
        // object at version 0.
        return saved ?? new StaffPlannerStateDto("{}", 0, DateTime.MinValue);
    }

    public async Task<StaffPlannerStateDto> SaveStaffPlannerAsync(string careerKey, SaveStaffPlannerStateRequest request, CancellationToken ct = default)
    {
        var current = await ReadAsync<StaffPlannerStateDto>(careerKey, StaffPlannerFile);
        var currentVersion = current?.Version ?? 0;
        if (request.KnownVersion != currentVersion)
        {
            throw new GatewayException($"The staff plan is at version {currentVersion}, not {request.KnownVersion}. Reload it first.", IsConflict: true);
        }

        var saved = new StaffPlannerStateDto(request.Json, currentVersion + 1, DateTime.UtcNow);
        await WriteAsync(careerKey, StaffPlannerFile, saved);
        return saved;
    }

    private static string Folder(string careerKey)
    {
        // Each character invalid in a file name on the current platform becomes '_'. For example,
        // "a/b" becomes "a_b". A key that is empty after this maps to the shared "no-career"
        // folder.
        var safe = new string([.. careerKey.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)]);
        return Path.Combine(FmToolsFolders.RootFolder, "page-state", safe.Length == 0 ? "no-career" : safe);
    }

    private static async Task<T?> ReadAsync<T>(string careerKey, string file) where T : class
    {
        // A missing file returns null without trying to open it. Callers then fall back to
        // migration or to defaults.
        var path = Path.Combine(Folder(careerKey), file);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            // Returns null when the file holds the JSON literal null. Only IO, JSON and access
            // errors are swallowed; any other exception reaches the caller.
            return await JsonSerializer.DeserializeAsync<T>(stream, Json);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A state file we cannot read is not worth failing the page over.
            return null;
        }
    }

    private static async Task WriteAsync<T>(string careerKey, string file, T document)
    {
        var folder = Folder(careerKey);
        try
        {
            // The folder is created on first write, so reads never need it to exist.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, file);
            var temporary = path + ".tmp";
            // The document is written to a ".tmp" sibling and then moved over the target. A reader
            // sees either the old file or the complete new one. If writing the temporary file
            // fails, the previous state is left untouched.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(document, Json));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Serialization errors are not caught here. Only IO and access errors are wrapped,
            // with the folder path added to the message.
            throw new GatewayException($"The page state could not be written to {folder}: {exception.Message}", inner: exception);
        }
    }

    // --- one-off migration from the attribute planner's private SQLite file ---

    /// <summary>The wrapped attribute planner kept its own database in the FM Tools root folder.</summary>
    private static string LegacyPlannerDatabase => Path.Combine(Root, "squad-planner-state.db");

    /// <summary>
    /// Path.Combine with a single argument returns that path unchanged.
    /// </summary>
    private static string Root => Path.Combine(FmToolsFolders.RootFolder);

    /// <summary>
    /// Rebuilds the attribute planner's state document from its old database, so the
    /// wrapped page comes up with the user's slots rather than an empty pitch. The
    /// chosen stat columns come back too.
    /// </summary>
    private string? MigratePlanner(string careerKey)
    {
        // Only keys shaped "career:<integer>" can be migrated. For example, "career:1234" gives
        // careerId 1234, while "career:abc" or a key without the prefix returns null. The method
        // also returns null when the legacy database file does not exist.
        if (!careerKey.StartsWith("career:", StringComparison.Ordinal)
            || !long.TryParse(careerKey["career:".Length..], CultureInfo.InvariantCulture, out var careerId)
            || !File.Exists(LegacyPlannerDatabase))
        {
            return null;
        }

        try
        {
            // Opened read-only, so migration never changes the old database.
            using var connection = new SqliteConnection($"Data Source={LegacyPlannerDatabase};Mode=ReadOnly");
            connection.Open();

            var clubId = database.ManagedClubId();
            var planKey = FindPlanKey(connection, careerId, clubId);
            // A career with no plan rows returns null, and SquadPlannerAsync then substitutes
            // "{}".
            return planKey is null ? null : JsonSerializer.Serialize(new SquadPlannerDocument
            {
                Slots = ReadSlots(connection, planKey),
                KnownPlayers = ReadKnownPlayers(connection, planKey),
                Columns = ReadLegacyColumns(),
            }, Json);
        }
        catch (Exception exception) when (exception is SqliteException or IOException)
        {
            // The old database being unreadable just means there is nothing to import.
            return null;
        }
    }

    /// <summary>Prefers the plan built around this app's own club; otherwise the newest one.</summary>
    private static string? FindPlanKey(SqliteConnection connection, long careerId, long clubId)
    {
        using var command = connection.CreateCommand();
        // Rows for the managed club sort first (0 before 1), then newer UpdatedUtc wins. For
        // example, with clubId 5, an older plan for club 5 beats a newer plan for club 7. If no
        // plan matches the club, the newest one is chosen. ExecuteScalar yields null when no row
        // exists.
        command.CommandText = """
            SELECT PlanKey FROM planner_plans
            WHERE CareerId = $career
            ORDER BY CASE WHEN ManagedClubId = $club THEN 0 ELSE 1 END, UpdatedUtc DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$career", careerId);
        command.Parameters.AddWithValue("$club", clubId);
        return command.ExecuteScalar() as string;
    }

    private static List<SquadPlannerSlotState> ReadSlots(SqliteConnection connection, string planKey)
    {
        // First pass groups entries by slot key with ordinal comparison. Entries keep the row
        // order the query returns, and each carries its stored EntryIndex.
        var entries = new Dictionary<string, List<SquadPlannerEntryState>>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT SlotKey, IsFuture, EntryIndex, UniqueId, IsManual FROM planner_slot_entries WHERE PlanKey = $plan;";
            command.Parameters.AddWithValue("$plan", planKey);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var slotKey = reader.GetString(0);
                if (!entries.TryGetValue(slotKey, out var list))
                {
                    entries[slotKey] = list = [];
                }

                // The IsFuture column holds three states. A value of 1 marks a future entry, 2
                // marks a transfer entry, and anything else sets neither flag.
                var isFuture = reader.GetInt64(1);
                // UniqueId is stored as text. NULL or non-numeric values become a null id rather
                // than failing the import.
                var uniqueId = reader.IsDBNull(3) ? null : reader.GetString(3);
                list.Add(new SquadPlannerEntryState
                {
                    IsFuture = isFuture == 1,
                    IsTransfer = isFuture == 2,
                    Index = (int)reader.GetInt64(2),
                    UniqueId = long.TryParse(uniqueId, CultureInfo.InvariantCulture, out var id) ? id : null,
                    IsManual = reader.GetInt64(4) != 0,
                });
            }
        }

        var slots = new List<SquadPlannerSlotState>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT SlotKey, Label, PositionTypeName, OutOfPossessionPositionTypeName, Left, Top, InPossessionRole, OutOfPossessionRole
                FROM planner_slots WHERE PlanKey = $plan;
                """;
            command.Parameters.AddWithValue("$plan", planKey);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each slot picks up its grouped entries by key. A slot with no entries gets an
                // empty list, and entries whose slot key has no slot row are not carried over.
                var slotKey = reader.GetString(0);
                slots.Add(new SquadPlannerSlotState
                {
                    SlotKey = slotKey,
                    Label = reader.GetString(1),
                    PositionTypeName = reader.GetString(2),
                    OutOfPossessionPositionTypeName = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Left = reader.GetDouble(4),
                    Top = reader.GetDouble(5),
                    InPossessionRole = reader.IsDBNull(6) ? null : reader.GetString(6),
                    OutOfPossessionRole = reader.IsDBNull(7) ? null : reader.GetString(7),
                    Entries = entries.GetValueOrDefault(slotKey) ?? [],
                });
            }
        }

        return slots;
    }

    private static List<long> ReadKnownPlayers(SqliteConnection connection, string planKey)
    {
        var players = new List<long>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT UniqueId FROM planner_known_players WHERE PlanKey = $plan;";
        command.Parameters.AddWithValue("$plan", planKey);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Ids that do not parse as a long are skipped.
            if (long.TryParse(reader.GetString(0), CultureInfo.InvariantCulture, out var id))
            {
                players.Add(id);
            }
        }

        return players;
    }

    private static SquadPlannerColumnsState? ReadLegacyColumns()
    {
        var first = Preferences.Default.Get("SquadPlanner.Column1", string.Empty);
        var second = Preferences.Default.Get("SquadPlanner.Column2", string.Empty);
        // Both saved column names must be known to SquadStatColumns. If either is not, no columns
        // are migrated and the planner keeps its own choice.
        if (SquadStatColumns.Find(first) is null || SquadStatColumns.Find(second) is null)
        {
            return null;
        }

        return new SquadPlannerColumnsState { First = first, Second = second };
    }

    private static CompetitionTrackerStateDto? MigrateTracker()
    {
        var template = Preferences.Default.Get(LegacyTemplateKey, string.Empty);
        // The stored value is a comma-separated id list. For example, "12, 7,,x,12,0" becomes [12,
        // 7]: blanks are removed and parts trimmed, "x" and "0" map to 0 and are dropped, and the
        // repeated 12 is removed with first-seen order kept.
        var tracked = Preferences.Default.Get(LegacyTrackedKey, string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => long.TryParse(part, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id != 0)
            .Distinct()
            .ToList();

        // Null only when both the template and the id list are empty. Otherwise the migrated state
        // has no custom names and version 0.
        return template.Length == 0 && tracked.Count == 0 ? null : new CompetitionTrackerStateDto(template, tracked, null, 0, DateTime.MinValue);
    }

    /// <summary>
    /// Serialized with the Web options as an object with a single "json" property holding the raw
    /// string.
    /// </summary>
    private sealed record RegenWatcherState(string Json);
}
