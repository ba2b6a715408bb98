namespace FMDatabase.Save;

public sealed class DecompressedSave : IDisposable
{
    private readonly Lazy<PersonIndexTable> _index;
    private readonly Lazy<List<(long Record, IReadOnlyList<uint> Elements)>> _teamListRecords;

    // Free memory to leave over beyond the decompressed save before decoding it into memory.
    public const long MemoryHeadroom = 1L << 31;

    /// <summary>Opens an already decompressed save file.</summary>
    public DecompressedSave(string path) : this(new MappedFile(path), false)
    {
    }

    private DecompressedSave(MappedFile file, bool inMemory)
    {
        File = file;
        InMemory = inMemory;
        // Lazy's default mode builds each table once, even when several threads ask for it first.
        _index = new Lazy<PersonIndexTable>(() => PersonIndexTable.Build(File));
        _teamListRecords = new Lazy<List<(long Record, IReadOnlyList<uint> Elements)>>(
            () => SaveSquadReader.FindTeamListRecords(File));
    }

    /// <summary>Decompresses the save into memory when the mode allows it and it fits with the headroom to
    /// spare, otherwise uses the file cache at <paramref name="cachePath"/>.</summary>
    public static DecompressedSave Open(string savePath, string cachePath, SaveImageMode mode = SaveImageMode.Auto)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(savePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(cachePath);
        // A fresh cache wins in every mode, Memory included, so the save is not decoded again.
        if (mode == SaveImageMode.File || IsFresh(savePath, cachePath))
        {
            return new DecompressedSave(ZstdContainer.EnsureDecompressed(savePath, cachePath));
        }

        // The length is null when the container does not declare it or the image does not fit; the
        // cache is used then.
        if (MemoryLength(savePath, mode) is { } length)
        {
            // Only the four listed kinds of failure fall back to the cache. Any other exception
            // propagates.
            try
            {
                MappedFile file = MappedFile.InMemory(
                    savePath + " (decompressed in memory)",
                    length,
                    stream => ZstdContainer.Decompress(savePath, stream));
                // This is reached only when the cache is missing, empty or older than the save,
                // and the in-memory image replaces it.
                DeleteStale(cachePath);
                return new DecompressedSave(file, true);
            }
            catch (Exception exception) when (exception is NotSupportedException or InvalidDataException
                                                           or IOException or OutOfMemoryException)
            {
                // Falls back to the file cache.
                return new DecompressedSave(ZstdContainer.EnsureDecompressed(savePath, cachePath));
            }
        }

        // The decompressed file, kept in the cache for as long as the save is unchanged on disk.
        return new DecompressedSave(ZstdContainer.EnsureDecompressed(savePath, cachePath));
    }

    // The cache is fresh when it exists, is not empty and is no older than the save.
    private static bool IsFresh(string savePath, string cachePath)
    {
        FileInfo cache = new(cachePath);
        return cache.Exists
               && cache.Length > 0
               && cache.LastWriteTimeUtc >= new FileInfo(savePath).LastWriteTimeUtc;
    }

    // The decompressed length when the container declares it and memory mode applies; otherwise null, and the
    // file cache.
    private static long? MemoryLength(string savePath, SaveImageMode mode)
    {
        using MappedFile file = new(savePath);
        // A save that needs windows is never read whole, so it goes to the cache.
        long? saveLength = file.NeedsWindows ? null : SaveContainer.DecompressedLength(file.Span);
        if (saveLength is not { } length)
        {
            return null;
        }

        // Memory mode skips the free-memory check. In Auto mode a 3 GiB image needs at least 5 GiB
        // free, because the headroom is 2 GiB.
        return mode == SaveImageMode.Memory || FreeMemory() >= length + MemoryHeadroom ? saveLength : null;
    }

    // The available memory less the memory load, collecting first if no collection has happened yet.
    private static long FreeMemory()
    {
        // These figures describe the last collection and are zero before the first one, so a
        // blocking generation-0 collection is forced to fill them.
        GCMemoryInfo info = GC.GetGCMemoryInfo();
        if (info.Index == 0)
        {
            GC.Collect(0, GCCollectionMode.Forced, true);
            info = GC.GetGCMemoryInfo();
        }

        // Clamped so that a load above the available total gives 0 rather than a negative number.
        return Math.Max(0L, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
    }

    private static void DeleteStale(string cachePath)
    {
        try
        {
            // A failed delete is ignored. The old cache is still not fresh, so IsFresh keeps
            // rejecting it while the save is unchanged.
            System.IO.File.Delete(cachePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// True only for a save that Open decoded in memory.
    /// </summary>
    public bool InMemory { get; }

    public MappedFile File { get; }

    /// <summary>The uid -> offset table, built on first use.</summary>
    public PersonIndexTable Index => _index.Value;

    /// <summary>Record -> squad ordinal lists, found on first use.</summary>
    public IReadOnlyList<(long Record, IReadOnlyList<uint> Elements)> TeamListRecords => _teamListRecords.Value;

    public void Dispose() => File.Dispose();
}
