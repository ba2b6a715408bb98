namespace FMTools.Player;

using System.Text.Json;

public sealed partial class GeneratedFaceHistory
{
    /// <summary>
    /// Writes the image as a new version in the player's folder and appends its manifest line.
    /// A blank id records nothing and gives null.
    /// </summary>
    public async Task<GeneratedFaceRecord?> RecordAsync(
        string uniqueId,
        byte[] png,
        int? age,
        string origin,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(uniqueId)) return null;
        var folder = FolderFor(uniqueId);
        Directory.CreateDirectory(folder);

        GeneratedFaceRecord record;
        string path;
        // The name is reserved under the gate, so two versions written at once never share a file.
        lock (_gate)
        {
            var at = DateTimeOffset.UtcNow;
            var stem = at.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
            var fileName = stem + ".png";
            for (var n = 1; File.Exists(Path.Combine(folder, fileName)); n++) fileName = $"{stem}-{n}.png";
            path = Path.Combine(folder, fileName);
            File.WriteAllBytes(path, []);
            record = new GeneratedFaceRecord(uniqueId, fileName, at, age, origin);
        }

        await File.WriteAllBytesAsync(path, png, cancellationToken);
        var line = JsonSerializer.Serialize(Entry.From(record), Json) + Environment.NewLine;
        lock (_gate)
        {
            File.AppendAllText(Path.Combine(folder, ManifestName), line);
        }

        return record;
    }

    /// <summary>
    /// Drops a version by deleting its image; <see cref="For"/> skips entries whose file is gone.
    /// A null record is ignored.
    /// </summary>
    public void Forget(string uniqueId, GeneratedFaceRecord? record)
    {
        if (record is null || string.IsNullOrWhiteSpace(uniqueId)) return;
        try
        {
            lock (_gate)
            {
                File.Delete(Path.Combine(FolderFor(uniqueId), record.FileName));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
