using System.IO;
using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;
using FMPlugin.Contracts;

namespace FMPlayerDb;

/// <summary>
/// Shared "load a save onto a database" pipeline. One
/// <see cref="ApplyAsync"/> call: decompresses the save, picks a
/// client DB, applies player overrides, optionally retains located
/// pack players, applies squads, applies manager trophies, resolves
/// the managed club, then reads detailed statistics and snapshots
/// player attributes.
/// </summary>
public sealed class SaveGameLoadService
{
    static string Root => Path.Combine(FmToolsFolders.RootFolder);

    /// <summary>
    /// Read just the header summary without applying.
    /// Useful for previewing the dialog without committing to a
    /// full apply.
    /// </summary>
    public static SaveHeader? ReadHeader(string savePath)
        => SaveHeaderReader.TryRead(savePath);

    /// <summary>
    /// Per-save decompressed cache path under
    /// <c>&lt;Root&gt;\savecache\&lt;save-stem&gt;.bin</c>.
    /// </summary>
    public static string SaveCachePath(string savePath)
    {
        var dir = Path.Combine(Root, "savecache");
        var stem = Path.GetFileNameWithoutExtension(savePath);
        // Only the file stem is used, so saves with the same name in different folders share one
        // cache file: C:\a\career.fm and D:\b\career.fm both map to savecache\career.bin.
        return Path.Combine(dir, stem + ".bin");
    }

    public async Task<LoadedSave> ApplyAsync(
        string savePath,
        string databasePath,
        DateOnly? gameDate = null,
        IProgress<SaveApplyProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? retainLocatorMissesFromDbPath = null,
        bool readDetailedStats = true,
        bool rankSeasons = true)
    {
        if (!File.Exists(savePath))
            throw new FileNotFoundException("Save file not found.", savePath);

        // This is null when the header cannot be read. gameDate then stays as passed, and the
        // later steps that need a header return empty results rather than failing.
        var header = SaveHeaderReader.TryRead(savePath);

        // gameDate: caller override > save header date.
        if (gameDate == null && header != null)
            gameDate = header.GameDate;

        // Decompress — IProgress.Report marshals to UI when the
        // SynchronizationContext is captured.
        progress?.Report(new SaveApplyProgress("Decompressing the save"));
        var saveCacheDir = Path.Combine(Root, "savecache");
        Directory.CreateDirectory(saveCacheDir);
        // This must stay the same path SaveCachePath returns. CreateDirectory above does nothing
        // when the folder already exists.
        var cachePath = Path.Combine(saveCacheDir,
            Path.GetFileNameWithoutExtension(savePath) + ".bin");
        var decompressed = ZstdContainer.EnsureDecompressed(savePath, cachePath);

        // Pick the client DB from the cache.
        var dbChoice = ClientDbCache.Select(databasePath, PlayerDbImportService.CacheFolder);
        var clientDb = dbChoice.Path;

        // The person index built during the override apply is kept
        // and reused for squads and detailed statistics.
        //
        // The squad scan is started as soon as the index is ready so
        // it overlaps the rest of the person-override apply.
        PersonIndexTable? personIndex = null;
        // This stays null when the index callback never fires, the readers run single-threaded,
        // there is no header, or no human manager. In those cases the squad applier receives null.
        Task<SaveSquadScan>? squadScan = null;
        var result = await new SaveApplier().ApplyAsync(
            decompressed, databasePath, gameDate, progress, cancellationToken,
            preResolvedClientDbPath: clientDb,
            onPersonIndexReady: i =>
            {
                personIndex = i;

                // Gate on ReaderConcurrency: with the parallel readers
                // off, a preflight scan would be a pure duplicate.
                if (SaveApplier.ReaderConcurrency >= 2
                    && header != null && SaveSquadReader.HasHumanManager(header))
                    squadScan = Task.Run(() =>
                    {
                        using var mapped = new MappedFile(decompressed);
                        // The scan opens its own mapping of the decompressed file and releases it
                        // as soon as the scan returns.
                        return SaveSquadReader.Scan(mapped, i);
                    }, cancellationToken);
            });

        // Carry forward locator-only pack players when reconciling
        // against a custom pack. Opt-in and best-effort: a failure
        // leaves a complete save import intact.
        LocatorRetentionResult? retention = null;
        if (retainLocatorMissesFromDbPath != null)
        {
            // This check comes before the optional retention step, so a cancelled load never
            // starts it.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new SaveApplyProgress("Retaining located save data"));
            // Runs off the UI thread like the other appliers.
            try
            {
                retention = await Task.Run(() =>
                    LocatorRetention.CarryForward(retainLocatorMissesFromDbPath,
                        databasePath, header?.CareerId ?? 0, gameDate, cancellationToken),
                    cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any non-cancellation failure becomes a skipped result carrying the message.
                // Cancellation still propagates to the caller.
                retention = LocatorRetentionResult.SkippedBecause(ex.Message);
            }
        }

        // Apply squads — typed errors propagate so callers can
        // branch on concrete types.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new SaveApplyProgress("Reading squads"));
        // Awaiting the scan here rethrows any fault or cancellation from it. Without a header no
        // scan was started, and zero counts are returned.
        SaveSquadImportResult squadResult = header == null
            ? new(0, 0, 0)
            : new SaveSquadApplier().Apply(decompressed, databasePath, header, clientDb, personIndex,
                squadScan == null ? null : await squadScan);

        // Apply trophy cabinet.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new SaveApplyProgress("Reading manager trophies"));
        var trophyResult = header == null
            ? new SaveManagerTrophyImportResult(0, 0)
            : new SaveManagerTrophyApplier().Apply(decompressed, databasePath, header, clientDb);

        // Resolve managed club.
        cancellationToken.ThrowIfCancellationRequested();
        var managed  = header == null ? null : ManagedClubResolver.Resolve(header, databasePath);

        // Apply detailed stats when a game date is known.
        cancellationToken.ThrowIfCancellationRequested();
        DetailedStatsImportResult? detailedStats = null;
        if (readDetailedStats)
        {
            progress?.Report(new SaveApplyProgress("Reading detailed statistics"));
            // When statistics are requested but no game date is known, the result stays null, the
            // same as when detailed statistics are turned off.
            detailedStats = gameDate is { } detailedStatsDate
                ? new DetailedStatsApplier().Apply(
                    decompressed, databasePath, detailedStatsDate, personIndex, cancellationToken)
                : null;
        }

        // Snapshot player attributes at the game date.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new SaveApplyProgress("Snapshotting attributes"));
        // This is gated only on the game date, not on readDetailedStats, so a load with statistics
        // off still snapshots attributes.
        var attributeResult = gameDate is { } attributeDate
            ? new PlayerAttributeSnapshotApplier().Apply(databasePath, attributeDate, cancellationToken)
            : null;

        return new LoadedSave(databasePath,
                              Path.GetFileNameWithoutExtension(savePath),
                              result, gameDate, header,
                              squadResult, trophyResult,
                              detailedStats,
                              attributeResult,
                              managed,
                              retention, dbChoice);
    }
}
