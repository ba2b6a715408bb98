/*
 * Keeps a per-id history of generated face images in a folder named after the sanitised id. A
 * JSON-lines manifest in that folder lists each version's file, time, age and origin. For reads
 * the manifest line by line, drops lines that fail to parse or whose image no longer exists, and
 * returns the rest newest first. Latest, ReplaceCurrentAsync and EnsureRecordedAsync all build on
 * that list. File-system read failures give an empty list or null rather than an exception.
 */
namespace FMTools.Player;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record GeneratedFaceRecord(string UniqueId, string FileName, DateTimeOffset GeneratedAt, int? Age, string Origin);

public sealed partial class GeneratedFaceHistory
{
    private const string ManifestName = "history.jsonl";

    /// <summary>
    /// This setting only affects serialising: null properties, such as an unknown age, are left out
    /// of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly object _gate = new();

    public GeneratedFaceHistory(string folderPath) => FolderPath = folderPath;

    public string FolderPath { get; }

    public string FolderFor(string uniqueId) => Path.Combine(FolderPath, Sanitise(uniqueId));

    public IReadOnlyList<GeneratedFaceRecord> For(string uniqueId)
    {
        // Blank ids return early here, before Sanitise would map them to the shared "unknown"
        // folder.
        if (string.IsNullOrWhiteSpace(uniqueId)) return [];
        var folder = FolderFor(uniqueId);
        var manifest = Path.Combine(folder, ManifestName);

        string[] lines;
        try
        {
            // A missing manifest, or an I/O or access error while reading it, counts as no history
            // rather than a failure.
            if (!File.Exists(manifest)) return [];
            lines = File.ReadAllLines(manifest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        var records = new List<GeneratedFaceRecord>();
        foreach (var line in lines)
        {
            var record = Parse(uniqueId, line);
            // Entries whose image file has been deleted are skipped, so callers see only versions
            // still on disk.
            if (record is null || !File.Exists(Path.Combine(folder, record.FileName))) continue;
            records.Add(record);
        }

        // The newest leads.
        records.Reverse();
        return records;
    }

    public GeneratedFaceRecord? Latest(string uniqueId) => For(uniqueId).FirstOrDefault();

    /// <summary>Records over the current version.</summary>
    public async Task<GeneratedFaceRecord?> ReplaceCurrentAsync(
        string uniqueId,
        byte[] png,
        int? age,
        string origin,
        CancellationToken cancellationToken = default)
    {
        // The current latest record goes to Forget before the new image is recorded. It is null
        // when no history survives.
        Forget(uniqueId, Latest(uniqueId));
        return await RecordAsync(uniqueId, png, age, origin, cancellationToken);
    }

    /// <summary>Fills the history once, without minting a version per load.</summary>
    public async Task<GeneratedFaceRecord?> EnsureRecordedAsync(
        string uniqueId,
        byte[] png,
        int? age,
        string origin,
        CancellationToken cancellationToken = default)
    {
        // Any surviving version blocks a new one and returns null. If every recorded image file is
        // gone, the history counts as empty and a version is recorded again.
        if (For(uniqueId).Count > 0) return null;
        return await RecordAsync(uniqueId, png, age, origin, cancellationToken);
    }

    /// <summary>A version's image, or null once its file is gone.</summary>
    public byte[]? TryReadImage(GeneratedFaceRecord? record)
    {
        if (record is null) return null;
        try
        {
            var path = Path.Combine(FolderFor(record.UniqueId), record.FileName);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static GeneratedFaceRecord? Parse(string uniqueId, string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            var entry = JsonSerializer.Deserialize<Entry>(line, Json);
            // A line with a missing or empty "file" is rejected. A missing origin becomes an empty
            // string, so parsed records carry no null origin.
            return entry?.File is { Length: > 0 }
                ? new GeneratedFaceRecord(uniqueId, entry.File, entry.At, entry.Age, entry.Origin ?? "")
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Sanitise(string uniqueId)
    {
        // Trims the id, then replaces each invalid file-name character with '_', so "a/b" becomes
        // "a_b". An id that trims to nothing maps to "unknown".
        var text = new string(uniqueId.Trim().Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray());
        return text.Length > 0 ? text : "unknown";
    }

    private sealed record Entry(
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("at")] DateTimeOffset At,
        [property: JsonPropertyName("age")] int? Age,
        [property: JsonPropertyName("origin")] string? Origin)
    {
        public static Entry From(GeneratedFaceRecord record) => new(record.FileName, record.GeneratedAt, record.Age, record.Origin);
    }
}
