using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxreVia.Contracts.Import;
using FMPlayerDb;
using FMPlayerDb.Ingest;
using FMPlayerDb.Pages;
using Foundation;
using Microsoft.Maui.Storage;

namespace FMDbApp.Services;

/// <summary>
/// Watches the save folder for Football Manager writing a save of the
/// imported career, and updates the imported database from it through
/// <see cref="DatabaseBuildService.OpenOrBuildAsync"/>'s incremental
/// merge when the save is eligible.
///
/// A save is read once its file has stopped changing for
/// <see cref="QuietPeriod"/>; a newer save arriving while an update is
/// still running stops that update and is applied instead.
/// </summary>
public sealed class SaveWatchService : IDisposable
{
    public SaveWatchService(
        PlayerDatabaseService database,
        DatabaseBuildService builder,
        PlayerDbImportService importer,
        FMDbApp.Services.Pass.EntitlementService entitlements,
        FMDbApp.Services.Pass.StaffProjectionFill staffProjection)
    {
        this.database = database;
        this.builder = builder;
        this.importer = importer;
        this.entitlements = entitlements;
        this.staffProjection = staffProjection;
        LastStatus = "Watching for save changes.";
    }

    public static bool Enabled
    {
        // On by default until the user changes it.
        get => Preferences.Default.Get(EnabledKey, true);
        set => Preferences.Default.Set(EnabledKey, value);
    }

    public string LastStatus { get; private set; }

    public event Action<BuildOutcome> DatabaseUpdated;

    /// <summary>Fires after a save filed fresh Holiday Reports.</summary>
    public event Action HolidayFiled;

    /// <summary>Fires with a one-line account of what the service last did,
    /// matching <see cref="LastStatus"/>.</summary>
    public event Action<string> StatusChanged;

    /// <summary>Fires for each step of an automatic update: started,
    /// progress, and a terminal finished/failed notice.</summary>
    public event Action<SaveUpdateNotice> UpdateNoticed;

    /// <summary>The most recent notice, for a watcher that opens after a
    /// save has already been applied.</summary>
    public SaveUpdateNotice CurrentNotice { get; private set; }

    // Single-slot gate: at most one import/update at once.
    public static SemaphoreSlim ImportGate { get; } = new(1, 1);

    private PlayerDatabaseService database;
    private DatabaseBuildService builder;
    private PlayerDbImportService importer;
    private FMDbApp.Services.Pass.EntitlementService entitlements;
    private FMDbApp.Services.Pass.StaffProjectionFill staffProjection;

    private const string EnabledKey = "AutoImportOnSaveChange";

    /// <summary>
    /// With a 5 s poll, a quiet save waits 10 to 15 s after its last event.
    /// </summary>
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PollPeriod = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PendingExpiry = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CatchUpLimit = TimeSpan.FromMinutes(20);

    private static readonly BuildHelperClient HolidayHelper =
        BuildHelperClient.Find(NSBundle.MainBundle.BundlePath);

    private readonly Dictionary<string, DateTime> _pending = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Save files from our own writes, awaiting the watcher's event for
    /// the same last-write time — they are ignored, not scheduled.
    /// </summary>
    private readonly Dictionary<string, DateTime> _ownWrites = new(
        StringComparer.OrdinalIgnoreCase);

    private readonly object _lock = new();
    private FileSystemWatcher _watcher;
    private CancellationTokenSource _loop;

    /// <summary>The update in flight, owned under <c>_lock</c>.</summary>
    private RunningUpdate _running;

    /// <summary>Careers (and their staff) already projected this session.</summary>
    private readonly HashSet<string> _projectionTried = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// -1 until the first database generation is checked.
    /// </summary>
    private int _projectionCheckedGeneration = -1;

    /// <summary>Last-write times of saves whose Holiday Reports were already queued.</summary>
    private readonly Dictionary<string, DateTime> _landed = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _holidayGate = new(1, 1);
    private (string Path, SaveHeader Header)? _holidayNext;

    /// <summary>Last-write times of saves an update has already read.</summary>
    private readonly Dictionary<string, DateTime> _readFrom = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>(last write, length) last observed for each save file.</summary>
    private readonly Dictionary<string, (DateTime, long)> _seenWrites = new(
        StringComparer.OrdinalIgnoreCase);
    private int _behindCheckedGeneration = -1;

    /// <summary>
    /// Starts watching. Calling it again after <see cref="Dispose"/> is
    /// how reselecting the game folder restarts the watcher against the
    /// new location.
    /// </summary>
    public void Start()
    {
        // Does nothing when already started or when the save folder is missing.
        if (_watcher != null || !Directory.Exists(DatabaseCatalog.SaveFolder))
        {
            return;
        }

        // A restart (game folder reselected) must not treat every file
        // already in the new folder as an unread save.
        lock (_lock)
        {
            // Seeds the stamps Touch compares against, so an event that carries an unchanged time
            // and length is ignored.
            foreach (string path in Directory.EnumerateFiles(DatabaseCatalog.SaveFolder, "*.fm"))
            {
                if (WriteStamp(path) is { } stamp)
                {
                    _seenWrites[path] = stamp;
                }
            }
        }

        _watcher = new FileSystemWatcher(DatabaseCatalog.SaveFolder, "*.fm")
        {
            NotifyFilter = NotifyFilters.LastWrite
                | NotifyFilters.FileName
                | NotifyFilters.Size,
            IncludeSubdirectories = false,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += (_, e) => Touch(e.FullPath);
        _watcher.Created += (_, e) => Touch(e.FullPath);
        _watcher.Renamed += (_, e) => Touch(e.FullPath);

        _loop = new CancellationTokenSource();
        var token = _loop.Token;
        _ = Task.Run(async () =>
        {
            try { await RunAsync(token); }
            catch (OperationCanceledException) { }
        }, token);

        // Fill the pages into a save opened before they existed.
        _ = Task.Run(async () =>
        {
            try { await FilePagesIfMissingAsync(token); }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Report("Reading the save for the pages failed: " + e.Message);
            }
        }, token);

        // Project a career opened before the pass arrived — once, and again
        // whenever entitlements change during this session.
        entitlements.Changed -= OnEntitlementsChanged;
        entitlements.Changed += OnEntitlementsChanged;
        OnEntitlementsChanged();
    }

    private void OnEntitlementsChanged()
    {
        // No loop before Start, or a cancelled one after Dispose: nothing is scheduled.
        var loop = _loop;
        if (loop == null || loop.IsCancellationRequested)
        {
            return;
        }

        var cancellationToken = loop.Token;
        _ = Task.Run(async () =>
        {
            try { await ProjectIfMissingAsync(cancellationToken); }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Report("Projecting this career failed: " + e.Message);
                Notice(SaveUpdateStage.Failed, e.Message, null, true);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Fills the pages into a save opened before they existed, once the
    /// career's database resolves: rereads the career's own save (same
    /// career, same game date) when no Holiday Reports are filed yet.
    /// </summary>
    private async Task FilePagesIfMissingAsync(CancellationToken cancellationToken)
    {
        // Waits up to 60 one-second steps for a database to open before giving up.
        for (int i = 0; i < 60 && !database.IsAvailable; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        if (!database.IsAvailable)
        {
            return;
        }

        string current = database.DatabasePath;
        if (current is null or "" ||
            SavePageDocumentsService.FiledHolidayStamp(current) is not null)
        {
            return;
        }

        uint careerId = database.SaveCareerId;
        if (careerId == 0 || database.SaveGameDate is not { } gameDate ||
            !Directory.Exists(DatabaseCatalog.SaveFolder))
        {
            return;
        }

        database.ReadMeta().TryGetValue("GameDatabaseVersion", out string metaVersion);
        var source = importer.FindSources()
            .FirstOrDefault(s => string.Equals(s.Version, metaVersion,
                StringComparison.OrdinalIgnoreCase));
        if (source == null)
        {
            return;
        }

        // The most recently written non-backup save of this career at the database's own game
        // date.
        string path = Directory.EnumerateFiles(DatabaseCatalog.SaveFolder, "*.fm")
            .Where(p => !SaveBackup.IsBackup(p))
            .Select(p => (path: p, header: SaveGameLoadService.ReadHeader(p)))
            .Where(save => save.header != null
                && save.header.CareerId == careerId && save.header.GameDate == gameDate)
            .OrderByDescending(save => File.GetLastWriteTimeUtc(save.path))
            .Select(save => save.path)
            .FirstOrDefault();
        if (path == null)
        {
            return;
        }

        // Held until the update ends. StartUpdate's task releases it, and the await here waits for
        // that.
        await ImportGate.WaitAsync(cancellationToken);
        // Recorded before the update, so the same-date branch of TryHandleAsync sees this write
        // time already read and skips rereading it when the watcher reports the same save.
        var stamped = File.GetLastWriteTimeUtc(path);
        lock (_lock)
        {
            _readFrom[path] = stamped;
        }
        var saveFile = new SaveGameFile(
            path, System.IO.Path.GetFileNameWithoutExtension(path),
            File.GetLastWriteTime(path));
        // quiet and notify false: no notices and no DatabaseUpdated; only the status line changes.
        await StartUpdate(careerId, gameDate, stamped, saveFile.Name,
            $"{saveFile.Name} · {gameDate:d MMM yyyy}",
            $"Reading {saveFile.Name} for the pages...",
            (progress, token) => builder.RefreshPagesAsync(source, saveFile, progress, token),
            cancellationToken, quiet: true, fromPass: false, notify: false);
        // Checked again after the reread, so HolidayFiled fires only when the pages now exist.
        if (SavePageDocumentsService.FiledHolidayStamp(current) != null)
            HolidayFiled?.Invoke();
    }

    /// <summary>
    /// Projects a career opened before the pass arrived — once per session —
    /// by rebuilding from the career's current save; a career already
    /// projected but not carried forward gets its staff projected instead.
    /// </summary>
    private async Task ProjectIfMissingAsync(CancellationToken cancellationToken)
    {
        if (!database.IsAvailable || !entitlements.Has("projection"))
        {
            return;
        }

        var meta = database.ReadMeta();
        // Attributes already projected for this database, and not carried forward: only the staff
        // can be missing.
        if (database.SupportsProjectedAttributes &&
            !meta.ContainsKey("ProjectionUnavailable") &&
            meta.ContainsKey("ProjectedUtc") &&
            meta.GetValueOrDefault("ProjectionCarriedForward") != "true")
        {
            await ProjectStaffIfMissingAsync(meta, cancellationToken);
            return;
        }

        uint careerId = database.SaveCareerId;
        string databasePath = database.DatabasePath;
        if (careerId == 0 || databasePath is null || databasePath.Length == 0 ||
            !Directory.Exists(DatabaseCatalog.SaveFolder))
        {
            return;
        }

        // One attempt per career per session. Relaunching retries.
        lock (_lock)
        {
            // HashSet.Add is false when this database path was already tried this session.
            if (!_projectionTried.Add(databasePath))
            {
                return;
            }
        }

        meta.TryGetValue("GameDatabaseVersion", out string metaVersion);
        meta.TryGetValue("PlayerScope", out string scope);
        bool inSaveOnly = scope?.StartsWith("in-save only", StringComparison.Ordinal) ?? false;
        var source = importer.FindSources()
            .FirstOrDefault(s => string.Equals(s.Version, metaVersion,
                StringComparison.OrdinalIgnoreCase));
        if (source == null)
        {
            return;
        }

        var headers = new Dictionary<string, SaveHeader>(StringComparer.OrdinalIgnoreCase);
        // Caches each file's header for this pass, null included, so no file is read twice.
        SaveHeader HeaderOf(string file) => headers.TryGetValue(file, out var h)
            ? h : headers[file] = SaveGameLoadService.ReadHeader(file);
        string newestPath = CurrentSave.Resolve(careerId, database.SavePath,
            DatabaseCatalog.Saves().Select(s => s.Path),
            p => HeaderOf(p)?.CareerId,
            p => HeaderOf(p)?.GameDate);
        if (newestPath == null || HeaderOf(newestPath) is not { } header ||
            !IncrementalPreconditions.Evaluate(header.CareerId, header.GameDate, meta,
                source.Version, inSaveOnly, false).Eligible)
        {
            return;
        }

        await ImportGate.WaitAsync(cancellationToken);
        var save = new SaveGameFile(newestPath,
            System.IO.Path.GetFileNameWithoutExtension(newestPath),
            File.GetLastWriteTime(newestPath));
        await StartUpdate(header.CareerId, header.GameDate,
            File.GetLastWriteTimeUtc(newestPath), save.Name,
            save.Name + " · projecting with the pass",
            "Projecting " + save.Name + " now the pass is here...",
            (progress, token) => builder.OpenOrBuildAsync(source, save, true, true, progress, token),
            cancellationToken, quiet: false, fromPass: true, notify: true);
    }

    /// <summary>
    /// Projects the staff of a career whose attributes are already
    /// projected — once per career per session, under the import gate.
    /// </summary>
    private async Task ProjectStaffIfMissingAsync(
        IReadOnlyDictionary<string, string> meta, CancellationToken cancellationToken)
    {
        string current = database.DatabasePath;
        if (current is null || current.Length == 0 ||
            !database.Read<bool>(query => query.HasStaff()))
        {
            return;
        }

        // Staff already projected, and not carried forward from an earlier database: nothing to
        // do.
        if (database.Read<bool>(query => query.HasStaffProjection()) &&
            meta.GetValueOrDefault("StaffProjectionCarriedForward") != "true")
        {
            return;
        }

        lock (_lock)
        {
            // The "|staff" suffix keeps the staff attempt apart from the attribute attempt for the
            // same database path.
            if (!_projectionTried.Add(current + "|staff"))
            {
                return;
            }
        }

        await ImportGate.WaitAsync(cancellationToken);
        try
        {
            string subject = database.SaveLabel + " · projecting staff with the pass";
            Report("Projecting this career's staff now the pass is here...");
            Notice(SaveUpdateStage.Started, subject, null, true);
            string result = await staffProjection.FillAsync(current, null,
                new Progress<(int Done, int Total)>(p =>
                    Notice(SaveUpdateStage.Working,
                        $"{subject} · {p.Done:N0}/{p.Total:N0}",
                        p.Total <= 0 ? null : (double)p.Done / p.Total,
                        true)),
                cancellationToken);
            database.Open(current);
            Report(result.Length > 0 ? result : "No staff to project.");
            Notice(SaveUpdateStage.Finished, subject, null, true);
            meta.TryGetValue("GameDatabaseVersion", out string version);
            // A database without a recorded version reports an empty version string.
            DatabaseUpdated?.Invoke(new BuildOutcome(current, version ?? "",
                database.SaveLabel, false, result));
        }
        finally { ImportGate.Release(); }
    }

    // -------------------------------------------------------------------
    // Event handling: queue until the file is quiet, then apply it once
    // the gate allows.
    // -------------------------------------------------------------------

    /// <summary>
    /// Notes a write to a save file, skipping backups and events that
    /// carry the same bytes as last observed.
    /// </summary>
    private void Touch(string path)
    {
        if (SaveBackup.IsBackup(path))
        {
            return;
        }

        var stamp = WriteStamp(path);
        lock (_lock)
        {
            if (stamp is var (written, length) && _seenWrites.TryGetValue(path, out var seen)
                && seen.Item1 == written && seen.Item2 == length)
            {
                return; // same bytes as last observed — not a write at all
            }
            // A vanished or unreadable file is still queued. TryHandleAsync drops it once
            // File.Exists is false.
            if (stamp is var (mtime, bytes))
            {
                _seenWrites[path] = (mtime, bytes);
            }
            // Every event restarts the quiet period. A file written every few seconds stays
            // pending until 10 s pass with no event; it is then picked up on the next 5 s poll, so
            // 10 to 15 s after its last event.
            _pending[path] = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// (last write, byte length) of a file — null when it is gone or the
    /// folder's access lapsed.
    /// </summary>
    private static (DateTime mtime, long length)? WriteStamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }
            return (info.LastWriteTimeUtc, info.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records that this app itself wrote <paramref name="path"/>, ending
    /// with that last-write time, so the write does not feed back into the
    /// watcher. Thread-safe.
    /// </summary>
    public void ExpectOwnWrite(string path, DateTime lastWriteUtc)
    {
        lock (_lock)
        {
            _ownWrites[path] = lastWriteUtc;
        }
    }

    /// <summary>
    /// True when <paramref name="path"/> currently has the write time we
    /// expect of ourselves. A later FM write changes the time, so real
    /// changes still get handled.
    /// </summary>
    private bool IsOwnWrite(string path)
    {
        lock (_lock)
        {
            if (!_ownWrites.TryGetValue(path, out var expected))
            {
                return false;
            }

            // The expectation is used up on the first check, match or not, so only one event is
            // ignored per recorded write.
            _ownWrites.Remove(path);
            return File.GetLastWriteTimeUtc(path) == expected;
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PollPeriod);
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            // A new database generation may need projecting.
            if (database.IsAvailable && database.Generation != _projectionCheckedGeneration)
            {
                // Recorded before the call, so each generation triggers one projection check.
                _projectionCheckedGeneration = database.Generation;
                OnEntitlementsChanged();
            }

            QueueNewerSaveIfBehind();

            // Copy first: handling a save can take a while, so none of it
            // runs while holding the lock.
            List<string> ready;
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                ready = _pending
                    .Where(entry => now - entry.Value >= QuietPeriod)
                    .Select(entry => entry.Key)
                    .ToList();
            }

            foreach (var path in ready)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // True means finished: applied, dropped or superseded. False keeps the path
                // pending for the next tick.
                bool handled;
                try
                {
                    handled = await TryHandleAsync(path, cancellationToken, force: false);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Report("Reading the save folder failed: " + e.Message);
                    handled = false;
                }
                if (handled)
                {
                    lock (_lock)
                    {
                        _pending.Remove(path);
                    }
                }
                else if (Age(path) > PendingExpiry)
                {
                    lock (_lock)
                    {
                        _pending.Remove(path);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Queues the career's newest eligible save when the database is behind
    /// it — once per database generation — so saves written while the app
    /// was closed are still applied.
    /// </summary>
    private void QueueNewerSaveIfBehind()
    {
        // IsUpdating is tested before the generation is recorded, so a tick during an update does
        // not use up this generation's check.
        if (!database.IsAvailable || database.Generation == _behindCheckedGeneration
            || IsUpdating)
        {
            return;
        }

        // Recorded before the remaining early returns, so a disabled watcher or a zero career id
        // is not rechecked every tick, only on a new generation.
        _behindCheckedGeneration = database.Generation;
        uint careerId = database.SaveCareerId;
        if (!Enabled || careerId == 0 || !Directory.Exists(DatabaseCatalog.SaveFolder))
        {
            return;
        }

        (string path, SaveHeader header)? newer;
        try
        {
            newer = NewerSave(careerId);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return; // folder access lost; the next generation retries
        }

        if (newer is null)
        {
            return;
        }

        // Already quiet: the save is handled on the next pass.
        lock (_lock)
        {
            // Backdated by QuietPeriod so the save counts as quiet at once. TryAdd leaves an entry
            // that is still settling untouched.
            _pending.TryAdd(newer.Value.path, DateTime.UtcNow - QuietPeriod);
        }

        Report($"{System.IO.Path.GetFileNameWithoutExtension(newer.Value.path)} " +
            $"({newer.Value.header.GameDate:d MMM yyyy}) is newer than this career; updating from it.");
    }

    private TimeSpan Age(string path)
    {
        lock (_lock)
        {
            return _pending.TryGetValue(path, out var last)
                ? DateTime.UtcNow - last
                : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Applies a quiet save to the imported database when it is eligible.
    /// Returns false while the save should be retried (the gate is taken,
    /// its header is unreadable, or a later save may still be arriving).
    /// </summary>
    private async Task<bool> TryHandleAsync(
        string path, CancellationToken cancellationToken, bool force = false)
    {
        // force comes from CatchUpAsync, which applies the save even with automatic updates
        // switched off.
        if (!Enabled && !force)
        {
            return true; // disabled: drop the candidate
        }

        if (!database.IsAvailable)
        {
            // Nowhere to write yet. Keep waiting only while an import is
            // coming.
            return !IsUpdating;
        }

        if (!File.Exists(path))
        {
            return true;
        }

        if (IsOwnWrite(path))
        {
            return true;
        }

        var header = SaveGameLoadService.ReadHeader(path);
        if (header == null)
        {
            // An unreadable header may be a save still being written. It is retried until
            // PendingExpiry.
            return false;
        }

        switch (LaterSaveOfCareer(path, header.CareerId))
        {
            case LaterSave.Found:
                return true; // a later save of the career supersedes this one
            case LaterSave.Unsure:
                return false;
        }

        var meta = database.ReadMeta();
        meta.TryGetValue("GameDatabaseVersion", out string metaVersion);
        meta.TryGetValue("PlayerScope", out string scope);
        bool inSaveOnly = scope?.StartsWith("in-save only", StringComparison.Ordinal) ?? false;
        // No recorded version while an update is running: wait rather than report the version as
        // not installed.
        if (metaVersion == null && IsUpdating)
        {
            return false;
        }

        var source = importer.FindSources()
            .FirstOrDefault(s => string.Equals(s.Version, metaVersion,
                StringComparison.OrdinalIgnoreCase));
        if (source == null)
        {
            Report("Save changed, but database version " + metaVersion +
                " is no longer installed — open Import to rebuild against a current one.");
            return true;
        }

        var decision = IncrementalPreconditions.Evaluate(header.CareerId, header.GameDate,
            meta, source.Version, inSaveOnly, true);

        // The career's own save rewritten at the same game date: reread it
        // for the pages only.
        if (!decision.Eligible && header.CareerId != 0 && header.CareerId == database.SaveCareerId
            && header.GameDate == database.SaveGameDate
            && IncrementalPreconditions.Evaluate(header.CareerId, header.GameDate,
                meta, source.Version, inSaveOnly, false).Eligible)
        {
            if (IsUpdating)
            {
                return false;
            }

            var write = File.GetLastWriteTimeUtc(path);
            lock (_lock)
            {
                // Same write time already read, either by an earlier pass or by
                // FilePagesIfMissingAsync: nothing new to reread.
                if (_readFrom.TryGetValue(path, out var read) && read == write)
                {
                    return true;
                }
            }

            // Non-blocking: if the gate is held, return false and retry on the next poll.
            if (!await ImportGate.WaitAsync(0, cancellationToken))
            {
                return false;
            }

            lock (_lock) { _readFrom[path] = write; }
            var same = new SaveGameFile(path,
                System.IO.Path.GetFileNameWithoutExtension(path), File.GetLastWriteTime(path));
            // Not awaited. StartUpdate's task releases the gate this call took.
            _ = StartUpdate(header.CareerId, header.GameDate, write, same.Name,
                $"{same.Name} · {header.GameDate:d MMM yyyy}",
                $"Reading {same.Name} again for the pages...",
                (progress, token) => builder.RefreshPagesAsync(source, same, progress, token),
                cancellationToken, quiet: true, fromPass: false, notify: true);
            return true;
        }

        if (!decision.Eligible)
        {
            if (header.CareerId != 0 && header.CareerId == database.SaveCareerId)
            {
                Report($"Save {System.IO.Path.GetFileNameWithoutExtension(path)} changed but was not " +
                    $"applied: {decision.Reason}.");
            }
            return true;
        }

        var written = File.GetLastWriteTimeUtc(path);
        bool fresh;
        lock (_lock)
        {
            // Recorded before the supersede and gate checks. When this call returns false and the
            // save is retried on the next poll, its Holiday Reports are not queued a second time
            // for the same write time.
            fresh = !_landed.TryGetValue(path, out var landed) || landed != written;
            _landed[path] = written;
        }
        if (fresh)
        {
            _ = FileHolidayAsync(path, header);
        }

        // A newer save arriving while an update is still running: stop the
        // running one and apply this save instead.
        RunningUpdate current;
        lock (_lock)
            current = _running;
        if (current != null)
        {
            // Later game date wins, and on the same game date the later write wins. For example, 1
            // Jul written at 12:05 beats 1 Jul written at 12:00, but 30 Jun loses even if written
            // later.
            bool wins = header.GameDate > current.GameDate
                || header.GameDate == current.GameDate && written > current.Written;
            // A different career, or a save no newer than the running one, waits: false keeps it
            // pending until the running update ends.
            if (current.CareerId != header.CareerId || !wins)
                return false;
            lock (_lock)
                if (ReferenceEquals(_running, current))
                {
                    current.Superseded = true;
                    current.Cancel.Cancel();
                }
            Report($"{System.IO.Path.GetFileNameWithoutExtension(path)} ({header.GameDate:d MMM yyyy}) arrived; " +
                $"stopping the update from {current.Name} ({current.GameDate:d MMM yyyy}) to apply it instead.");
            // Waits for the cancelled update's finally, which releases ImportGate, so the
            // non-blocking wait below can succeed. If something else takes the gate first, this
            // returns false and the save is retried.
            await current.Task.WaitAsync(cancellationToken);
        }

        if (!await ImportGate.WaitAsync(0, cancellationToken))
        {
            return false; // something else holds the gate; try again next poll
        }

        lock (_lock) { _readFrom[path] = written; }

        var save = new SaveGameFile(path,
            System.IO.Path.GetFileNameWithoutExtension(path), File.GetLastWriteTime(path));
        _ = StartUpdate(header.CareerId, header.GameDate, written, save.Name,
            $"{save.Name} · {header.GameDate:d MMM yyyy}",
            $"Applying {save.Name} ({header.GameDate:d MMM yyyy})...",
            (progress, token) => builder.OpenOrBuildAsync(source, save, true, false, progress, token),
            cancellationToken, quiet: false, fromPass: false, notify: true);
        return true;
    }

    /// <summary>
    /// Runs <paramref name="build"/> as the update in flight. The caller
    /// holds <see cref="ImportGate"/>; the update releases it when done.
    /// </summary>
    private Task StartUpdate(
        uint careerId, DateOnly gameDate, DateTime written, string name,
        string subject, string starting,
        Func<IProgress<BuildProgress>, CancellationToken, Task<BuildOutcome>> build,
        CancellationToken loopToken, bool quiet = false, bool fromPass = false, bool notify = true)
    {
        // Linked to the loop token: Dispose stops a running update too, while cancelling
        // update.Cancel stops only this one.
        var update = new RunningUpdate(careerId, gameDate, written, name,
            CancellationTokenSource.CreateLinkedTokenSource(loopToken));
        var cancellationToken = update.Cancel.Token;
        var progress = new Relay<BuildProgress>(p =>
        {
            // Progress from a cancelled update is dropped, so it cannot overwrite the status of
            // the save that replaced it.
            if (cancellationToken.IsCancellationRequested)
            {
                return; // a newer save is calling the shots; say nothing more
            }

            Report($"{p.Stage} — {p.Detail}");
            if (notify)
            {
                Notice(SaveUpdateStage.Working, subject + " · " + p.Stage, p.Fraction, fromPass);
            }
        });

        // _running and update.Task are set inside one lock. A reader that takes _running under the
        // lock then sees the real task, not the CompletedTask default. The task's finally also
        // cannot clear _running before it is set.
        lock (_lock)
        {
            _running = update;
            // CancellationToken.None, not the update's token: a token cancelled before the task
            // starts would skip the body, and then the finally below would never release
            // ImportGate.
            update.Task = Task.Run(async () =>
            {
                try
                {
                    Report(starting);
                    if (notify)
                    {
                        Notice(SaveUpdateStage.Started, subject, null, fromPass);
                    }
                    var outcome = await build(progress, cancellationToken);
                    Report(outcome.Summary);
                    if (notify)
                    {
                        Notice(SaveUpdateStage.Finished, subject, null, fromPass);
                    }
                    if (!quiet)
                    {
                        DatabaseUpdated?.Invoke(outcome);
                    }
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Yielded to a newer save — not a failure.
                    if (update.Superseded)
                    {
                        Report("Stopped the update from " + name + ": a later save replaced it.");
                    }
                }
                catch (Exception e)
                {
                    Report("Automatic update failed: " + e.Message);
                    if (notify)
                    {
                        Notice(SaveUpdateStage.Failed, e.Message, null, fromPass);
                    }
                }
                finally
                {
                    lock (_lock)
                    {
                        if (ReferenceEquals(_running, update))
                        {
                            _running = null;
                        }
                    }
                    // Released exactly once for the gate the caller took, on every outcome.
                    ImportGate.Release();
                    update.Cancel.Dispose();
                }
            }, CancellationToken.None);
        }
        return update.Task;
    }

    /// <summary>
    /// Files the Holiday Reports of a save, one save at a time; a save
    /// arriving meanwhile replaces any not yet started.
    /// </summary>
    private async Task FileHolidayAsync(string path, SaveHeader header)
    {
        lock (_lock)
        {
            // A single slot: a newer save replaces one not yet started, so only the latest is
            // filed.
            _holidayNext = (path, header);
        }

        while (true)
        {
            // Non-blocking: when a filing run is already going, it picks up the slot set above.
            if (!await _holidayGate.WaitAsync(0))
            {
                return;
            }

            try
            {
                while (true)
                {
                    (string Path, SaveHeader Header)? next;
                    lock (_lock)
                    {
                        next = _holidayNext;
                        _holidayNext = null;
                    }
                    if (next is not { } queued)
                    {
                        break;
                    }
                    if (await ReadHolidayAsync(queued.Path, queued.Header))
                    {
                        HolidayFiled?.Invoke();
                    }
                }
            }
            finally { _holidayGate.Release(); }

            // Checked again after the release. A save queued between the inner loop's last empty
            // read and the Release found the gate taken, so its own caller returned; without this
            // pass it would never be filed.
            lock (_lock)
            {
                if (_holidayNext == null)
                {
                    break;
                }
            }
        }
    }

    private async Task<bool> ReadHolidayAsync(string savePath, SaveHeader header)
    {
        string career = database.DatabasePath;
        if (string.IsNullOrEmpty(career) || !File.Exists(career) || !File.Exists(savePath))
        {
            return false;
        }

        // One fixed cache file. _holidayGate lets only one filing run at a time, and the finally
        // deletes it.
        string cachePath = System.IO.Path.Combine(FileSystem.CacheDirectory, "holiday-save.bin");
        try
        {
            return (await Task.Run(() => SavePagePreparation.FileHolidayAsync(
                career, savePath, header.GameDate, cachePath, HolidayHelper, default))).Filed;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return false;
        }
        finally
        {
            try { File.Delete(cachePath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Brings the career up to its newest save before something that needs
    /// it: waits out a running update and a save still being written, then
    /// applies the newest eligible save. Returns null when the career is
    /// caught up, otherwise why it is not.
    /// </summary>
    public async Task<string> CatchUpAsync(
        IProgress<string> progress = null, CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + CatchUpLimit;
        // Keyed by path and write time. The same pair coming back with no update running means the
        // last attempt started nothing, so the loop ends with the last status.
        var tried = new HashSet<(string, DateTime)>();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > deadline)
            {
                return "the newest save took too long to load. Try again once it has.";
            }

            RunningUpdate running;
            lock (_lock)
                running = _running;
            if (running != null)
            {
                progress?.Report($"Loading {running.Name} ({running.GameDate:d MMM yyyy}) first…");
                await running.Task.WaitAsync(cancellationToken);
                continue;
            }

            if (!database.IsAvailable)
            {
                // A short grace period for a database that is just being opened.
                await Task.Delay(500, cancellationToken);
                if (database.IsAvailable || IsUpdating)
                {
                    continue;
                }
                return "no career is open.";
            }

            uint careerId = database.SaveCareerId;
            if (careerId == 0 || !Directory.Exists(DatabaseCatalog.SaveFolder))
            {
                // With no career id or no save folder, there is nothing to catch up to, so it
                // counts as caught up.
                return null;
            }

            bool settling;
            lock (_lock)
            {
                // Any save event less than QuietPeriod old means the game may still be writing.
                settling = _pending.Values.Any(last => DateTime.UtcNow - last < QuietPeriod);
            }
            if (settling)
            {
                progress?.Report("Waiting for Football Manager to finish saving…");
                await Task.Delay(1000, cancellationToken);
                continue;
            }

            if (NewerSave(careerId) is not { } newer)
            {
                return null;
            }

            var written = File.GetLastWriteTimeUtc(newer.path);
            string name = System.IO.Path.GetFileNameWithoutExtension(newer.path);
            if (!tried.Add((newer.path, written)) && !IsUpdating)
            {
                return $"{name} ({newer.header.GameDate:d MMM yyyy}) could not be loaded: {LastStatus}";
            }

            progress?.Report($"Loading {name} ({newer.header.GameDate:d MMM yyyy}) first, this career's newest save…");
            if (!await TryHandleAsync(newer.path, cancellationToken, force: true))
            {
                // A retry is not an attempt, so a save waiting on the gate or its header does not
                // end the loop early.
                tried.Remove((newer.path, written));
                await Task.Delay(1000, cancellationToken);
            }
            else if (!IsUpdating)
            {
                return $"{name} ({newer.header.GameDate:d MMM yyyy}) could not be loaded: {LastStatus}";
            }
        }
    }

    /// <summary>
    /// Whether another save of the same career was written after
    /// <paramref name="path"/> — unsure while a recent later save cannot
    /// be read yet.
    /// </summary>
    private static LaterSave LaterSaveOfCareer(string path, uint careerId)
    {
        if (careerId == 0)
        {
            return LaterSave.None;
        }

        DateTime written;
        try
        {
            written = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return LaterSave.Unsure;
        }

        var result = LaterSave.None;
        foreach (string other in Directory.EnumerateFiles(DatabaseCatalog.SaveFolder, "*.fm"))
        {
            if (string.Equals(other, path, StringComparison.OrdinalIgnoreCase) ||
                SaveBackup.IsBackup(other))
            {
                continue;
            }

            DateTime otherWritten;
            try
            {
                otherWritten = File.GetLastWriteTimeUtc(other);
                // Only files written strictly after this one count.
                if (otherWritten <= written)
                {
                    continue;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            var header = SaveGameLoadService.ReadHeader(other);
            if (header == null)
            {
                // An unreadable later save written in the last 2 minutes may still be in progress,
                // so the answer is unsure. Older unreadable files are ignored.
                if (DateTime.UtcNow - otherWritten < TimeSpan.FromMinutes(2))
                {
                    result = LaterSave.Unsure;
                }
            }
            else if (header.CareerId == careerId)
            {
                // A readable later save of the career decides the result, even after an earlier
                // unsure file.
                return LaterSave.Found;
            }
        }
        return result;
    }

    /// <summary>
    /// The career's newest eligible save written after the save the
    /// database was built from, or null.
    /// </summary>
    private (string path, SaveHeader header)? NewerSave(uint careerId)
    {
        var meta = database.ReadMeta();
        meta.TryGetValue("GameDatabaseVersion", out string version);
        meta.TryGetValue("PlayerScope", out string scope);
        bool inSaveOnly = scope?.StartsWith("in-save only", StringComparison.Ordinal) ?? false;
        string recorded = database.SavePath;
        DateTime? recordedWritten = recorded.Length > 0 && File.Exists(recorded)
            ? File.GetLastWriteTimeUtc(recorded)
            : null;

        var newest = Directory.EnumerateFiles(DatabaseCatalog.SaveFolder, "*.fm")
            .Where(path => !SaveBackup.IsBackup(path))
            .Where(path => recordedWritten is not { } at || File.GetLastWriteTimeUtc(path) > at)
            .Select(path => (path, header: SaveGameLoadService.ReadHeader(path)))
            .Where(save => save.header != null && save.header.CareerId == careerId
                && IncrementalPreconditions.Evaluate(save.header.CareerId, save.header.GameDate,
                    meta, version ?? "", inSaveOnly, true).Eligible)
            .OrderByDescending(save => save.header.GameDate)
            .ThenByDescending(save => File.GetLastWriteTimeUtc(save.path))
            .FirstOrDefault();
        // FirstOrDefault on a value tuple yields (null, null) when nothing matches, so the path is
        // the emptiness test.
        if (newest.path != null)
        {
            return newest;
        }
        return null;
    }

    /// <summary>Whether an automatic update is running right now.</summary>
    internal bool IsUpdating
    {
        get { lock (_lock) { return _running != null; } }
    }

    private void Report(string status)
    {
        // Set before the event, so handlers that read LastStatus see the new value.
        LastStatus = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>Builds a notice and publishes it on <see cref="UpdateNoticed"/>.</summary>
    private void Notice(SaveUpdateStage stage, string detail, double? fraction = null, bool fromPass = false)
    {
        var notice = new SaveUpdateNotice(stage, detail, fraction, fromPass);
        CurrentNotice = notice;
        UpdateNoticed?.Invoke(notice);
    }

    /// <summary>
    /// Stops, then starts again against the current game folder.
    /// </summary>
    public void Restart()
    {
        Dispose();
        lock (_lock)
        {
            // Saves queued from the old folder are not handled against the new one. Start seeds
            // _seenWrites again.
            _pending.Clear();
        }
        Start();
    }

    public void Dispose()
    {
        entitlements.Changed -= OnEntitlementsChanged;
        // Stops RunAsync and, through the linked token, any running update.
        _loop?.Cancel();
        _loop?.Dispose();
        _watcher?.Dispose();
        // Cleared so Start can create a new watcher.
        _watcher = null;
    }

    private sealed class RunningUpdate(
        uint careerId, DateOnly gameDate, DateTime written, string name,
        CancellationTokenSource cancel)
    {
        public uint CareerId { get; } = careerId;
        public DateOnly GameDate { get; } = gameDate;
        public DateTime Written { get; } = written;
        public string Name { get; } = name;
        public CancellationTokenSource Cancel { get; } = cancel;
        public bool Superseded { get; set; }
        public Task Task { get; set; } = Task.CompletedTask;
    }

    /// <summary>Reports progress synchronously on the reporting thread.</summary>
    private sealed class Relay<T> : IProgress<T>
    {
        private readonly Action<T> handler;

        public Relay(Action<T> handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Runs the handler on the calling thread, not posted through a synchronization context as
        /// Progress&lt;T&gt; does. Reports therefore stay in order, and the cancellation check in
        /// the handler sees the current state.
        /// </summary>
        public void Report(T value)
        {
            handler(value);
        }
    }

    private enum LaterSave
    {
        None = 0,
        Found = 1,
        Unsure = 2,
    }
}
