using FMPlayerDb.Decode;
using FMPlugin.Contracts;

namespace FMPlayerDb;

/// <summary>
/// One shipped database as the player database sees it: its player rows decoded into
/// columns, and the column cache on disk.
/// </summary>
public sealed record ShippedLayer(CareerLayer Layer, string CachePath, long CacheBytes, bool Built)
{
    /// <summary>
    /// A layer with no "players" table counts as zero players.
    /// </summary>
    public int Players => Layer.Find("players")?.Rows ?? 0;
}

/// <summary>
/// Decodes the shipped player rows into columns once per database version, and caches
/// them under <c>&lt;FM Tools&gt;\datcache</c>.
/// </summary>
public static class ShippedLayerCache
{
    public static string Root =>
        Path.Combine(FmToolsFolders.RootFolder, "datcache");

    public static ShippedLayer Load(
        IxreVia.Contracts.Import.FmDatabaseVersion source,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var cacheDirectory = DatCache.FolderFor(Root, source.Version);
        var file = Path.Combine(cacheDirectory, "dat.arrows");

        // On a current cache, an IO or format failure while reading falls back to a full decode;
        // any other exception propagates.
        if (DatCache.IsCurrent(source, cacheDirectory))
        {
            try
            {
                progress?.Report("reading");
                var cached = ArrowContainer.Read(file);
                // Built is false on a cache hit; CacheBytes is the size of the Arrow file on disk.
                return new ShippedLayer(cached, file, new FileInfo(file).Length, Built: false);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                // fall through to decoding from the shipped database
            }
        }

        progress?.Report($"Preparing FM database {source.Version}");
        var decoded = new Decode.ShippedDatabaseDecoder(null).Decode(
            source, PlayerDbImportService.CacheFolder);

        // Checked only after decoding and before writing, so a cancelled run leaves no new cache,
        // but the decode itself runs to the end.
        cancellationToken.ThrowIfCancellationRequested();
        var bytes = DatCache.Write(decoded, source, cacheDirectory);

        return new ShippedLayer(decoded.Layer, file, bytes, Built: true);
    }

    /// <summary>
    /// Deletes cached versions that are not in <paramref name="keepVersions"/>.
    /// </summary>
    /// <remarks>
    /// Returns what it removed, so the caller can say so.
    /// </remarks>
    public static IReadOnlyList<string> PruneUnused(
        string root,
        IEnumerable<string> keepVersions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(keepVersions);

        if (!Directory.Exists(root))
        {
            // A missing root is nothing to prune, not an error.
            return [];
        }

        // Folder names are matched to versions without regard to case.
        var keep = new HashSet<string>(keepVersions, StringComparer.OrdinalIgnoreCase);
        var removed = new List<string>();

        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            var version = Path.GetFileName(folder);
            if (keep.Contains(version))
            {
                continue;
            }

            // only things this cache wrote, to a folder we know the shape of
            if (!File.Exists(Path.Combine(folder, "dat.json"))
                && !File.Exists(Path.Combine(folder, "dat.arrows")))
            {
                continue;
            }

            try
            {
                // Only folders actually deleted are reported; IO or access failures leave the
                // folder and skip it.
                Directory.Delete(folder, recursive: true);
                removed.Add(version);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // locked by another process; next run will try again
            }
        }

        return removed;
    }
}
