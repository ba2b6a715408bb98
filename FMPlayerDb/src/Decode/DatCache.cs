using System.Text.Json;
using IxreVia.Contracts.Import;

namespace FMPlayerDb.Decode;

/// <summary>
/// The decoded shipped database kept on disk, one folder per database version: the layer as
/// <c>dat.arrows</c> and, beside it, <c>dat.json</c> naming the files it was decoded from.
/// </summary>
/// <remarks>
/// <c>dat.json</c> is written last, so a folder whose write stopped partway never reads as
/// current. A cache is current only while every source file keeps the length and write time
/// it had, and the decoder is the one that wrote it.
/// </remarks>
public static class DatCache
{
    private const string LayerFile = "dat.arrows";
    private const string StampFile = "dat.json";

    /// <summary>The files of a version folder a decode reads.</summary>
    private static readonly string[] SourceFiles =
        ["people_db.dat", "client_db.dat", "server_db.dat", "pl_hist_dt.dat"];

    /// <summary>The cache folder of one database version under <paramref name="root"/>.</summary>
    public static string FolderFor(string root, string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        return Path.Combine(root, version);
    }

    /// <summary>Whether <paramref name="folder"/> holds a whole layer decoded from
    /// <paramref name="source"/> as its files stand now.</summary>
    public static bool IsCurrent(FmDatabaseVersion source, string folder)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        var stampPath = Path.Combine(folder, StampFile);
        if (!File.Exists(stampPath) || !File.Exists(Path.Combine(folder, LayerFile)))
            return false;

        try
        {
            var written = JsonSerializer.Deserialize<Stamp>(File.ReadAllText(stampPath));
            return written is not null && written.Equivalent(StampOf(source));
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // An unreadable stamp is no cache.
            return false;
        }
    }

    /// <summary>
    /// Writes the decoded layer into <paramref name="folder"/> and stamps it as decoded from
    /// <paramref name="source"/>. Returns the size of the layer file in bytes.
    /// </summary>
    public static long Write(ShippedDecode decoded, FmDatabaseVersion source, string folder)
    {
        ArgumentNullException.ThrowIfNull(decoded);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        Directory.CreateDirectory(folder);
        var stampPath = Path.Combine(folder, StampFile);
        // The old stamp goes first: until the new one is written, the folder is not current.
        File.Delete(stampPath);

        var tables = decoded.Layer.Tables;
        var bytes = ArrowContainer.Write(
            Path.Combine(folder, LayerFile),
            tables.Select(table => (table.Name, table.CreateSql)).ToList(),
            index => tables[index]);

        File.WriteAllText(stampPath, JsonSerializer.Serialize(StampOf(source)));
        return bytes;
    }

    private static Stamp StampOf(FmDatabaseVersion source)
    {
        var files = SourceFiles
            .Select(name => new FileInfo(Path.Combine(source.Folder, name)))
            .Where(file => file.Exists)
            .Select(file => new SourceFile(file.Name, file.Length, file.LastWriteTimeUtc.Ticks))
            .ToList();
        return new Stamp(ShippedDatabaseDecoder.LayerVersion, source.Version, files);
    }

    private sealed record Stamp(int Decoder, string Version, List<SourceFile> Files)
    {
        public bool Equivalent(Stamp other) =>
            Decoder == other.Decoder && Version == other.Version && Files.SequenceEqual(other.Files);
    }

    private sealed record SourceFile(string Name, long Length, long WriteTicks);
}
