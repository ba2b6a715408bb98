/*
 * Keeps each setting as a JSON file named from its key in one folder, and reads it either
 * synchronously or asynchronously. When a key has no file, the read falls back to the legacy
 * preference lookup. Writes go through a temporary file and report failure as false instead of
 * throwing.
 */
using System.Text.Json;
using IxreVia.ViewModels.Hosting;
using Microsoft.Maui.Storage;

namespace FMDbApp.Services;

/// <summary>
/// User settings in a folder, one small JSON file per key. A value missing
/// there falls back to the old <c>Preferences</c> entry for the legacy
/// internals key, so that setting is not lost on upgrade.
/// </summary>
public sealed class LocalUserSettings(string folder) : IUserSettings
{
    private const string LegacyInternalsPreference = "grid-model-internals";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _folder = folder;

    public async Task<T?> GetAsync<T>(string key)
    {
        var path = PathFor(key);
        // Only a missing file reaches the legacy lookup.
        if (!File.Exists(path)) return LegacyValue<T>(key);
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Json);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file gives the type's default, not the legacy value.
            return default;
        }
    }

    public T? Get<T>(string key)
    {
        var path = PathFor(key);
        if (!File.Exists(path)) return LegacyValue<T>(key);
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    public async Task<bool> SetAsync<T>(string key, T value)
    {
        try
        {
            // Creates the folder before the first write; the call does nothing if the folder
            // already exists.
            Directory.CreateDirectory(_folder);
            var path = PathFor(key);
            // Written to a sibling then moved over the old one.
            var temporary = path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, Json));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private string PathFor(string key)
        => Path.Combine(_folder, string.Concat(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");

    private static T? LegacyValue<T>(string key)
    {
        // Answers only for the legacy key, and only when T can hold the stored bool; any other key
        // or type gets the default.
        if (key == LegacyInternalsPreference && Preferences.Default.ContainsKey(LegacyInternalsPreference, null)
            && Preferences.Default.Get(LegacyInternalsPreference, defaultValue: false) is T internals) return internals;
        return default;
    }
}
