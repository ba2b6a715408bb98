using System.Globalization;
using DuckDB.NET.Data;
using IxreVia.Contracts.Import;
using FMDatabase;
using FMPlayerDb.Decode;
using FMPlayerDb.DuckDb;
using FMPlayerDb.Ingest.Holders;

namespace FMPlayerDb.Ingest;

/// <summary>
/// Builds a career database out of a plain offline save: the shipped reference layer is loaded,
/// the save overlay is decoded onto it and written into a new file beside the held database,
/// ingest matches holders against the prior import and carries earlier seasons across, and the
/// finished file is swapped in.
/// </summary>
/// <remarks>
/// A failed or cancelled build leaves the held file untouched — the new file is discarded.
/// </remarks>
public sealed class DecodedCareerBuilder
{
    /// <summary>The share of the progress bar each stage of the core build reports within.</summary>
    private const double CacheShare = 0.2;
    /// <summary>
    /// The four shares add up to 1.0. The fixed marks in RunCoreAsync are their running totals: 0.2
    /// = CacheShare, 0.65 = 0.2 + 0.45, 0.9 = 0.65 + 0.25, so changing a share means changing the
    /// matching literal.
    /// </summary>
    private const double OverlayShare = 0.45;
    private const double WriteShare = 0.25;
    private const double IngestShare = 0.10;

    /// <summary>The tables carried from the prior database into its scratch copy.</summary>
    private static readonly HashSet<string> PriorTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "meta", "players", "player_holders",
        "player_season_stats", "player_season_attributes",
        "staff_projection",
    };

    /// <summary>The prior <c>players</c> columns <see cref="CopyPrior"/> copies across: the
    /// columns ingest carries forward, plus <c>DateOfBirth</c>.</summary>
    private static readonly IReadOnlyCollection<string> PriorPlayerColumns =
    [
        .. LocatorMerge.PriorPlayerColumns,
        "DateOfBirth",
    ];

    /// <summary>
    /// The build, in full: preparing the cache, applying the save, matching holders and season
    /// captures against the database it supersedes, and replacing the file once the build is
    /// whole. Cancellation is honoured between stages and throws away everything this build
    /// wrote — the held database is untouched.
    /// </summary>
    /// <remarks>
    /// The new file is built beside the held one and only swapped in once everything is ready.
    /// <paramref name="core"/>, when given, runs the core build in place of the in-process one.
    /// </remarks>
    public async Task<BuildOutcome> BuildIntoAsync(FmDatabaseVersion source, SaveGameFile save, DatabaseSlot slot,
        IProgress<BuildProgress>? progress = null, CancellationToken cancellationToken = default,
        BuildFinishStep? finish = null, double finishShare = IngestShare,
        Func<string, CancellationToken, Task>? afterFinish = null, Action<string>? beforeReplace = null,
        DecodedCoreRunner? core = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(slot);
        // Taken before any work starts, so the logged DurationMs covers the whole build, including
        // the copy of the prior database.
        var started = DateTime.UtcNow;

        // One stopwatch for the whole run, reported next to each stage.
        var clock = new StageClock(progress);
        // From here on every report, including the scaled core reports, passes through the
        // stopwatch.
        progress = clock;

        // The core build reports inside the slice the close-out leaves it.
        var before = Math.Clamp(1.0 - finishShare, 0.0, 1.0);

        void Report(string stage, string detail, double at) =>
            progress?.Report(new BuildProgress(stage, detail, before * at));

        // The directory of the held database is created first, because the working and scratch
        // files are built beside it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(slot.Path))!);
        var working = slot.BuildingPath;
        // Prepared beside the build; whatever the last build of this file left there is removed first.
        var priorScratch = PriorPath(working);
        // Leftovers from an earlier build of this file are removed before anything is written.
        DeleteScratch(working, priorScratch);

        async Task StagePriorAsync(CancellationToken token)
        {
            // On a first import there is no prior database, so nothing is staged.
            if (!slot.Exists)
                return;
            await Task.Run(() =>
            {
                // The held file may be upgraded first, and the returned path is the one both
                // stagings read from.
                var from = DesktopCareerFiles.Upgrade(slot.Path, token);
                PriorProjection.Stage(from, working, token);
                SeasonRankCarry.Stage(from, working, token);
            }, token);
        }

        try
        {
            // The header is read first, so an unreadable save fails before the prior database is
            // copied.
            var header = SaveHeaderReader.TryRead(save.Path)
                ?? throw new InvalidDataException(
                    $"The header of {save.Name} could not be read; FM may still be writing it.");

            if (slot.Exists)
            {
                Report("Matching players to earlier saves", "copying the previous database", 0);
                // Only the carried tables are copied, and from players only the carried columns,
                // so the core reads a reduced scratch copy rather than the held file.
                await Task.Run(() => CopyPrior(slot.Path, priorScratch, cancellationToken), cancellationToken);
            }

            // Prior is null on a first import. The held path goes along only so recovery messages
            // can name it.
            var coreJob = new DecodedCoreJob(source, save, working, slot.Exists ? priorScratch : null, slot.Path);
            // Core fractions arrive on a 0-to-1 scale and are squeezed into the core's slice here,
            // on their way to the stopwatch.
            var relay = new ProgressRelay(p => progress?.Report(p with { Fraction = before * p.Fraction }));
            clock.Runner = core is null ? "in-process" : "helper";

            DecodedCoreResult result;
            if (core is null)
            {
                // The close-out reads the prior projections, so they are staged only when a
                // close-out will run.
                result = await RunCoreAsync(coreJob, relay, cancellationToken);

                // The close-out reads the prior projections, so they are staged here before it runs.
                if (finish is not null)
                    await StagePriorAsync(cancellationToken);
            }
            else
            {
                // The helper receives the unscaled progress as well, and stages the prior
                // projections itself through StagePriorAsync when its own sequence needs them.
                result = await core(coreJob, relay, progress, StagePriorAsync, cancellationToken);
            }

            // The close-out is handed the slice left after the core: it starts at before and spans
            // 1 - before.
            if (finish is not null)
                await finish(working, before, 1 - before, progress, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // The staged projections and season ranks serve only the close-out, so they are
            // removed before this file becomes the held database.
            DiscardStagedProjection(working);

            // A failure to log is swallowed inside, so it never fails the build.
            AppendImportLog(working, save, header, started, clock.ToJson());

            if (afterFinish is not null)
                await afterFinish(working, cancellationToken);

            // The scratch copy is no longer needed once the close-out has finished, so it is gone
            // before the swap.
            DeleteScratch(priorScratch);

            // The point of no return: what follows replaces the held database.
            cancellationToken.ThrowIfCancellationRequested();

            // Notify before anything closes or retires the old database.
            beforeReplace?.Invoke(slot.Path);

            // Release this process's own open database so the swap is not blocked by its own handle.
            DuckCareer.Release(slot.Path);

            // Detach before the file is replaced underneath it, and remove its WAL so the
            // retired file cannot strand committed changes in it.
            DuckCareer.Detach(slot.Path);
            // A WAL that cannot be deleted is left in place without failing the swap.
            TryDelete(slot.Path + ".wal");

            MoveIntoPlace(working, slot.Path);

            return new BuildOutcome(slot.Path, source.Version, save.Name, true,
                $"Built {Path.GetFileName(slot.Path)} from the save: {result.Players:N0} players " +
                $"({result.Resolved:N0} of {result.Records:N0} save records resolved), {result.NewHolders:N0} new holders, " +
                $"{result.ValuesKept:N0} values kept from the previous import" +
                (result.PriorRefusal is null ? "" : " (none kept: " + result.PriorRefusal + ")") +
                $", {result.Unidentified:N0} unidentified, {result.History}" +
                (result.ShippedBuilt ? "FM database cache rebuilt, " : "") + "built.");
        }
        catch
        {
            // Only the working file and the scratch copy are removed. The held database is
            // replaced only by the move at the end of the try block.
            DeleteScratch(working, priorScratch);
            throw;
        }
    }

    /// <summary>
    /// The core of the build for one job: loads the shipped reference layer, decodes the save onto
    /// it, writes the result into the working file, runs ingest against the prior copy and carries
    /// earlier seasons across.
    /// </summary>
    public static async Task<DecodedCoreResult> RunCoreAsync(DecodedCoreJob job, IProgress<BuildProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The core reads the header again because it receives only the job, and a helper runs it
        // apart from BuildIntoAsync.
        var header = SaveHeaderReader.TryRead(job.Save.Path)
            ?? throw new InvalidDataException(
                $"The header of {job.Save.Name} could not be read; FM may still be writing it.");

        void Status(string stage, string detail, double at) =>
            progress?.Report(new BuildProgress(stage, detail, at));

        Status("Preparing the FM database", "reading the .dat cache", 0);
        var shipped = await Task.Run(() => ShippedLayerCache.Load(job.Source,
            new Progress<string>(detail => Status("Preparing the FM database", detail, 0)), cancellationToken),
            cancellationToken);

        Status("Applying the save", "decompressing", CacheShare);
        var overlay = await Task.Run(() =>
        {
            var saveCache = SaveGameLoadService.SaveCachePath(job.Save.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(saveCache)!);
            // The decompressed payload is kept at the save's cache path beside the save.
            var payload = ZstdContainer.EnsureDecompressed(job.Save.Path, saveCache);
            var client = ClientDbCache.Select(job.Source.Version, job.Source.Folder, PlayerDbImportService.CacheFolder);
            var saveSource = new SaveSource(job.Save.Name, job.Save.Path,
                client.Path is null ? null : Path.GetFileName(client.Path), client.Note, DateTime.UtcNow);
            return SaveDecoder.Apply(
                shipped.Layer,
                payload,
                client.Path ?? Path.Combine(PlayerDbImportService.CacheFolder, "client_db_" + job.Source.Version + ".bin"),
                header,
                saveSource,
                SaveDecodeOptions.Upload,
                cancellationToken);
        }, cancellationToken);

        Status("Writing the database", $"{shipped.Layer.Find("players")?.Rows ?? 0:N0} players", 0.65);
        await Task.Run(() =>
        {
            using var connection = DuckBuild.Open(job.Working);
            DuckSchema.Create(connection);
            CareerLayerDuckWriter.Write(connection, shipped.Layer, ["meta"], null, cancellationToken);
        }, cancellationToken);

        Status("Matching players to earlier saves", "holders, and what this save missed", 0.9);
        var prior = job.Prior;
        // On a first import there are no prior holders, so ingest starts from an empty list.
        var ingest = await Task.Run(() => CareerIngest.Run(job.Working,
            new IngestOptions(header.CareerId, header.GameDate, ReadHolders(prior), prior),
            cancellationToken), cancellationToken);

        // The rows the previous database carries for the seasons this one does not.
        var seasons = prior is null ? "" : CarrySeasons(prior, job.Replaced, job.Working, header.GameDate, cancellationToken);

        return new DecodedCoreResult(
            ingest.Players, overlay.Resolved, overlay.Records, ingest.NewHolders, ingest.Fills.Total,
            ingest.PriorRefusal, ingest.Unidentified, seasons, shipped.Built);
    }

    /// <summary>
    /// Drops the build's scratch files.
    /// </summary>
    private static void DeleteScratch(params string[] paths)
    {
        foreach (var path in paths)
            DuckDbConverter.DeleteDuckFile(path);
    }

    /// <summary>
    /// The copy of the database a re-import continues from, held beside the one it writes.
    /// </summary>
    public static string PriorPath(string working)
        => working + ".prior";

    /// <summary>
    /// Copies the carried tables of the prior database into the scratch slot.
    /// </summary>
    private static string CopyPrior(string slotPath, string scratch, CancellationToken cancellationToken)
    {
        var sourcePath = DesktopCareerFiles.Upgrade(slotPath, cancellationToken);

        DuckCareer.CopyTables(sourcePath, scratch, PriorTables.Contains, table =>
            table.Equals("players", StringComparison.OrdinalIgnoreCase)
                ? PriorPlayerColumns
                : null);
        return scratch;
    }

    private static IReadOnlyList<PlayerHolder> ReadHolders(string? prior)
    {
        if (prior is null)
            return [];
        using var connection = DuckBuild.Open(prior);
        return HolderStore.Read(connection);
    }

    /// <summary>
    /// Carries the seasons of the prior copy into the build. A prior whose recorded date is past
    /// the save's own is carried forward as it is; otherwise its seasons are carried into the
    /// build up to the save's season. A failure is reported rather than thrown, and the previous
    /// database is kept under <c>.building.old</c>.
    /// </summary>
    private static string CarrySeasons(
        string prior, string replaced, string working, DateOnly gameDate, CancellationToken cancellationToken)
    {
        try
        {
            // A prior dated after this save is carried forward as it stands. An earlier prior, or
            // one with no readable date, has its seasons carried into the build up to the save's
            // season.
            var history = PriorGameDate(prior) is { } measured && measured > gameDate
                ? SeasonHistory.CarryForward(prior, working, cancellationToken)
                : SeasonHistory.CarryIntoBuild(prior, working, global::IxreVia.Contracts.FmSeason.Label(gameDate), null, null, cancellationToken);

            return history.IsEmpty
                ? ""
                : $"kept {history.StatRows:N0} statistics rows and {history.AttributeRows:N0} attribute snapshots " +
                  $"from earlier imports, ";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Losing the carried rows is not a reason to discard what was already built; the
            // previous database is parked under its own name where the message points.
            try
            {
                DuckCareer.Detach(replaced);
                // The copy overwrites a file parked by an earlier failure. A failed copy is
                // ignored, and the build goes on either way.
                File.Copy(replaced, replaced + ".building.old", overwrite: true);
            }
            catch (IOException) { }

            return $"⚠ earlier captured seasons could NOT be carried across ({ex.Message}) — " +
                   $"the previous database is still at {Path.GetFileName(replaced)}.building.old, ";
        }
    }

    /// <summary>
    /// The prior database's recorded save date. <c>null</c> when the database records no date
    /// or cannot be read.
    /// </summary>
    private static DateOnly? PriorGameDate(string path)
    {
        try
        {
            using var db = DuckBuild.Open(path);
            // A missing value reads as null, and TryParseExact then fails, so the result is null
            // rather than an exception. Only yyyy-MM-dd is accepted.
            return DateOnly.TryParseExact(
                DuckBuild.Scalar(db, "SELECT Value FROM meta WHERE Key = 'SaveGameDate' LIMIT 1;") as string,
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : null;
        }
        catch (DuckDBException) { return null; }
    }

    /// <summary>
    /// Removes the build's staged projection and staged season ranks if they are there.
    /// </summary>
    private static void DiscardStagedProjection(string working)
    {
        using var connection = DuckBuild.Open(working);
        if (PriorProjection.IsStaged(connection))
            PriorProjection.Discard(connection);
        if (SeasonRankCarry.IsStaged(connection))
            SeasonRankCarry.Discard(connection);
    }

    private static void AppendImportLog(
        string career, SaveGameFile save, SaveHeader header, DateTime startedUtc, string detail)
    {
        try
        {
            using var connection = DuckBuild.Open(career);
            DuckSchema.EnsureTable(connection, "import_log");
            DuckBuild.Execute(connection, """
                INSERT INTO import_log (Id, CareerId, SaveName, SavePath, SaveGameDate, Mode, AppliedUtc, DurationMs, Detail)
                SELECT COALESCE(MAX(Id), 0) + 1, $career, $name, $path, $date, 'decoded', $utc, $ms, $detail FROM import_log;
                """,
                ("career", (long)header.CareerId),
                ("name", save.Name),
                ("path", save.Path),
                ("date", header.GameDate.ToString("O")),
                ("utc", DateTime.UtcNow.ToString("O")),
                ("ms", (long)(DateTime.UtcNow - startedUtc).TotalMilliseconds),
                ("detail", detail));
        }
        catch (DuckDBException) { }
    }

    /// <summary>
    /// Moves the finished build over the destination, retrying briefly while another reader
    /// still holds one of the files.
    /// </summary>
    private static void MoveIntoPlace(string working, string destination)
    {
        // Windows refuses to replace a file another process has open and answers IOException;
        // retrying briefly lets the last reader let go.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(working, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Attempts 0, 1 and 2 give three tries with two 100 ms waits between them, about
                // 200 ms in all, before the failure is raised.
                if (attempt >= 2)
                    throw new IOException(
                        $"The finished build could not be moved onto {destination} ({ex.Message}). " +
                        "Something else is holding one of the two files open - the app has this database open if it is running on it.", ex);
                Thread.Sleep(100);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { }
    }

    /// <summary>Forwards each report to a handler.</summary>
    private sealed class ProgressRelay : IProgress<BuildProgress>
    {
        private readonly Action<BuildProgress> handler;

        public ProgressRelay(Action<BuildProgress> handler)
        {
            this.handler = handler;
        }

        public void Report(BuildProgress value) => handler(value);
    }
}

/// <summary>Everything the decoded path needs to know about what it is writing.</summary>
/// <param name="Working">Where the result is built, separate from the held database.</param>
/// <param name="Prior">The scratch copy of the database a re-import continues, only read from;
/// <c>null</c> when this save is the first import.</param>
/// <param name="Replaced">The held database <c>Prior</c> was copied from, for recovery messages.</param>
public sealed record DecodedCoreJob(
    FmDatabaseVersion Source,
    SaveGameFile Save,
    string Working,
    string? Prior,
    string Replaced);
