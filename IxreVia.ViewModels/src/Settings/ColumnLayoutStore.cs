using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Settings;

/// <summary>
/// Persists which player-search columns are shown, so the next session opens the same way.
/// </summary>
public class ColumnLayoutStore(IUserSettings settings, string key = ColumnLayoutStore.PlayerSearchKey)
{
    /// <summary>
    /// The original player search layout. New areas should pass an explicit key, so changing
    /// one tool's visible columns does not also change another tool's saved layout.
    /// </summary>
    public const string PlayerSearchKey = "player-search-columns";

    /// <summary>
    /// Only files written at this version are applied unfiltered. Raising it stops version 3 files
    /// loading unless LoadAsync gains a case for them.
    /// </summary>
    private const int CurrentVersion = 3;

    /// <summary>
    /// The key under which this layout's file lives.
    /// </summary>
    public string Key { get; } = key;

    public async Task<IReadOnlyDictionary<string, bool>?> LoadAsync()
    {
        var file = await settings.GetAsync<ColumnLayoutFile>(Key);
        var saved = file?.Columns;
        // A missing or empty map gives null, so the caller keeps its own default columns.
        if (saved is null || saved.Count == 0) return null;

        // Version 2 files recorded skill columns too, so a Player Search reopened on one of
        // those files kept every skill the user had ever shown and the list stayed wide.
        // Any other version is not applied at all.
        var layout = file!.Version switch
        {
            2 => saved
                .Where(c => !c.Key.StartsWith("Pos:Skill:", StringComparison.Ordinal))
                .ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal),
            CurrentVersion => saved,
            _ => null,
        };

        // A version 2 map can come out empty once its skill columns are removed. It is still
        // returned, not treated as missing.
        return layout;
    }

    /// <summary>Saving is best-effort: a failed write should never block the action that triggered it.</summary>
    public Task<bool> TrySaveAsync(IReadOnlyDictionary<string, bool> columns) =>
        settings.SetAsync(Key, new ColumnLayoutFile(
            CurrentVersion,
            DateTime.UtcNow.ToString("O"),
            new Dictionary<string, bool>(columns, StringComparer.Ordinal)));

    /// <summary>The version field is the old-layout guard. A file of an unknown version is dropped rather than half-applied.</summary>
    private sealed record ColumnLayoutFile(int Version, string SavedUtc, Dictionary<string, bool> Columns);
}

/// <summary>
/// A separate remembered column set for tall, season-by-season statistics. Player Search keeps
/// its broad view; this layout lets that second table stay narrower.
/// </summary>
public sealed class SeasonStatColumnLayoutStore(IUserSettings settings)
    : ColumnLayoutStore(settings, "detailed-stats-columns");

/// <summary>The saved layout's visibility map with enough factual state to list and apply it.</summary>
public sealed record ColumnPreset(
    string Name,
    string SavedUtc,
    Dictionary<string, bool> Columns)
{
    /// <summary>How many columns the preset would actually show.</summary>
    public int VisibleCount => Columns.Count(entry => entry.Value);

    /// <summary>The save time in the user's clock, or null for whatever an old file held instead.</summary>
    public DateTime? SavedLocal =>
        DateTime.TryParse(SavedUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var stamp)
            ? stamp.ToLocalTime()
            : null;
}

/// <summary>The saved column arrangements the setups picker lists.</summary>
public sealed record ColumnSetups(IReadOnlyList<ColumnPreset> Presets);

/// <summary>
/// Names the player search's current column set so a more specialised view can be
/// restored deliberately, without changing which columns the next unnamed
/// session opens with. One file holds them all; each deserialise-edit-save
/// cycle runs over the freshly read file rather than a long-lived copy.
/// </summary>
public sealed class ColumnPresetStore
{
    public const string Key = "player-search-column-presets";

    private const int CurrentVersion = 2;

    /// <summary>Longer than any chip can show legibly and no longer than the name field accepts.</summary>
    public const int MaxNameLength = 60;

    private readonly IUserSettings _settings;

    public ColumnPresetStore(IUserSettings settings)
    {
        _settings = settings;
    }

    public async Task<IReadOnlyList<ColumnPreset>> LoadAsync()
    {
        var file = await _settings.GetAsync<ColumnPresetFile>(Key);
        // A missing file or one of another version reads as empty. Presets with a blank name or no
        // columns are dropped here, so the next save or delete removes them from the file.
        return file?.Version != CurrentVersion || file.Presets is null
            ? Array.Empty<ColumnPreset>()
            : file.Presets
                .Where(preset => !string.IsNullOrWhiteSpace(preset.Name)
                                 && preset.Columns is { Count: > 0 })
                .OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
    }

    /// <summary>Returns false when the name is unusable. Saving is best-effort, like the
    /// remembered columns in <see cref="ColumnLayoutStore"/>.</summary>
    public async Task<bool> TrySaveAsync(string name, IReadOnlyDictionary<string, bool> columns)
    {
        // Example: "  Scouting  " becomes "Scouting". A name that trims to nothing is refused
        // without writing.
        var trimmed = Normalise(name);
        if (trimmed.Length == 0) return false;

        var preset = new ColumnPreset(
            trimmed,
            DateTime.UtcNow.ToString("O"),
            new Dictionary<string, bool>(columns, StringComparer.Ordinal));
        // An existing preset whose name matches, ignoring case, is replaced, and the new one keeps
        // the casing just typed. The list comes from LoadAsync, so a file of another version is
        // overwritten with this preset alone.
        var presets = (await LoadAsync()).Where(existing => !Matches(existing.Name, trimmed));
        return await TryWriteAsync(presets.Append(preset));
    }

    /// <summary>Returns false when the preset file could not be rewritten.</summary>
    public async Task<bool> TryDeleteAsync(string name)
    {
        var trimmed = Normalise(name);
        // A name that matches nothing still rewrites the file, with the unusable presets removed.
        var presets = (await LoadAsync()).Where(existing => !Matches(existing.Name, trimmed)).ToList();
        return await TryWriteAsync(presets);
    }

    public static string Normalise(string? name)
    {
        var text = (name ?? "").Trim();
        // A 70-character name keeps its first 60 characters, then loses any trailing spaces, so it
        // can end shorter than 60.
        return text.Length <= MaxNameLength ? text : text[..MaxNameLength].TrimEnd();
    }

    public static bool Matches(string? left, string? right)
    {
        var normalisedLeft = Normalise(left);
        // A blank name never matches anything, not even another blank name.
        return normalisedLeft.Length > 0
            && string.Equals(normalisedLeft, Normalise(right), StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Sorting again on write keeps the file in the same order LoadAsync returns.
    /// </summary>
    private Task<bool> TryWriteAsync(IEnumerable<ColumnPreset> presets) =>
        _settings.SetAsync(Key, new ColumnPresetFile(
            CurrentVersion,
            presets.OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase).ToList()));

    private sealed record ColumnPresetFile(int Version, List<ColumnPreset> Presets);
}
