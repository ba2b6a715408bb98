using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMPlayerDb;
using FMPlayerDb.Ingest;
using FMScoring;

namespace FMDbApp.Services;

/// <summary>
/// The single home of the decoded-database build — the one operation behind the
/// auto-import, the manual import dialog, and the staff browser's rebuild.
///
/// Scoring and likelihood run inside the core worker when a build helper is
/// present; otherwise the derived passes run in-process after the core pass.
/// </summary>
public sealed partial class DatabaseBuildService
{
    private readonly PlayerDatabaseService _database;
    private readonly ISavePagePreparer? _pages;
    private readonly Func<FMTools.Projection.IBatchAttributeProjector>? _projection;
    private readonly Func<string, string?, IProgress<(int Done, int Total)>?, CancellationToken,
        Func<Task<string>>>? _staffProjection;
    private readonly BuildHelperBridge? _helper;

    public DatabaseBuildService(PlayerDatabaseService database, ISavePagePreparer? pages = null,
        Func<FMTools.Projection.IBatchAttributeProjector>? projection = null,
        Func<string, string?, IProgress<(int, int)>?, CancellationToken, Func<Task<string>>>? staffProjection = null,
        BuildHelperBridge? helper = null)
    {
        _database = database;
        _pages = pages;
        _projection = projection;
        _staffProjection = staffProjection;
        _helper = helper;
    }

    /// <summary>Open the career a save's import already produced — unless the save has
    /// moved past the date that import ran through, in which case it is rebuilt from the
    /// save. A legacy-format file is converted to the new career format first.</summary>
    public async Task<BuildOutcome> OpenOrBuildAsync(FmDatabaseVersion source, SaveGameFile save,
        bool inSaveOnly = false, bool rebuild = false,
        IProgress<BuildProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        SaveHeader? header = SaveGameLoadService.ReadHeader(save.Path);
        DatabaseSlot slot = DatabaseCatalog.SlotForSave(source.Version, save.Name, header?.CareerId ?? 0u,
            DesktopCareerFiles.BuiltDatabases(), inSaveOnly);
        // The upgrade runs before the date check so that the metadata read below comes from the
        // converted file. Its returned path replaces the slot's, so later steps and reopenings use
        // the new file and the conversion is not repeated.
        if (DesktopCareerFiles.IsLegacy(slot.Path) && slot.Exists)
        {
            progress?.Report(new BuildProgress("Upgrading",
                "Converting " + Path.GetFileName(slot.Path) + " to the new career format (once)", 0));
            slot = slot with
            {
                Path = await Task.Run(() => DesktopCareerFiles.Upgrade(slot.Path, cancellationToken), cancellationToken)
            };
        }

        if (!rebuild && slot.Exists)
        {
            DateOnly? saved = header?.GameDate;
            DateOnly? through = ReadImportedSaveGameDate(slot.Path);

            // A rebuild happens only when both dates are known and the save is strictly later. An
            // unreadable header, missing metadata, or an equal or earlier save date falls through
            // to reopening the existing file.
            if (saved is { } newer && through is { } older && newer > older)
            {
                progress?.Report(new BuildProgress("Updating",
                    $"The save has advanced to {newer:d MMM yyyy}; " +
                    $"rebuilding from it, keeping what the import from {older:d MMM yyyy} located.", 0));
                return await BuildIntoAsync(source, save, slot, progress, cancellationToken);
            }

            // If the file fails to open, it is not reported as an error; the code falls through to
            // a full rebuild below.
            if (_database.Open(slot.Path))
                return new BuildOutcome(slot.Path, source.Version, save.Name, FullRebuild: false,
                    $"Opened {Path.GetFileName(slot.Path)} — already built, nothing to import.");

            progress?.Report(new BuildProgress("Rebuilding", "The existing file could not be opened; rebuilding it.", 0));
        }

        return await BuildIntoAsync(source, save, slot, progress, cancellationToken);
    }

    /// <summary>
    /// Rebuild into a specific file — the catalogue's header supplies
    /// <paramref name="slotName"/>, so what the build opens on disk is what the
    /// chooser describes.
    /// </summary>
    public Task<BuildOutcome> BuildIntoAsync(FmDatabaseVersion source, SaveGameFile save, string slotName,
        bool inSaveOnly = false, IProgress<BuildProgress>? progress = null, CancellationToken cancellationToken = default)
        => BuildIntoAsync(source, save, DatabaseCatalog.SlotFor(source.Version, slotName, inSaveOnly),
            progress, cancellationToken);

    /// <summary>
    /// The build's proportions between stages, as data rather than numbers buried in a
    /// chain of constructors: each build kind splits the bar between its import, apply
    /// and prune steps and the finishing index, score, project and calibrate stages.
    /// </summary>
    private sealed record StageShares(double Import, double Apply, double Prune,
        double Index, double Score, double Project, double Calibrate)
    {
        /// <summary>The split a full rebuild uses.</summary>
        public static readonly StageShares Everyone = new(
            Import: 0.30, Apply: 0.13, Prune: 0, Index: 0.30,
            Score: 0.12, Project: 0.11, Calibrate: 0.04);

        /// <summary>The in-save build: almost all of the bar goes to import and apply.</summary>
        public static readonly StageShares InSaveOnly = new(
            Import: 0.46, Apply: 0.45, Prune: 0.04, Index: 0.02,
            Score: 0.01, Project: 0.01, Calibrate: 0.01);

        /// <summary>Incremental: most of the time is in the apply step, so the save's
        /// import is a sliver in front.</summary>
        public static readonly StageShares Incremental = new(
            Import: 0.06, Apply: 0.72, Prune: 0.05, Index: 0.06,
            Score: 0.04, Project: 0.04, Calibrate: 0.03);

        /// <summary>What remains once the core pass's share is spoken for.</summary>
        public double FinishShare => Index + Score + Project + Calibrate;
        /// <summary>
        /// These are the cumulative end points of each stage. For Everyone: 0.30, 0.43, 0.43 (Prune
        /// is 0), 0.73, 0.85 and 0.96, with Calibrate closing at 1.00. Each preset sums to exactly
        /// 1.
        /// </summary>
        public double AfterImport => Import;
        public double AfterApply => AfterImport + Apply;
        public double AfterPrune => AfterApply + Prune;
        public double AfterIndex => AfterPrune + Index;
        public double AfterScore => AfterIndex + Score;
        public double AfterProject => AfterScore + Project;

        /// <summary>
        /// The same shares at a reduced scale: the first three stages scaled to fill
        /// <paramref name="from"/>, the finishing stages to fill <paramref name="span"/>.
        /// </summary>
        public StageShares RebasedTo(double from, double span)
        {
            double first = Import + Apply + Prune, rest = Index + Score + Project + Calibrate;
            // An empty group scales by 0 rather than dividing by zero. Example with Everyone and
            // RebasedTo(0.5, 0.4): first = 0.43, f ≈ 1.163, so Import ≈ 0.349. Rest = 0.57, r ≈
            // 0.702, so Index ≈ 0.211. The groups then sum to 0.5 and 0.4.
            double f = first <= 0 ? 0 : from / first, r = rest <= 0 ? 0 : span / rest;
            return new StageShares(Import * f, Apply * f, Prune * f, Index * r, Score * r, Project * r, Calibrate * r);
        }
    }

    /// <summary>Where the managed club's pages are prepared. Null when pages are off; every
    /// caller treats pages as opt-in rather than required to succeed.</summary>
    private async Task<string?> PreparePagesAsync(string converted, FmDatabaseVersion source, SaveGameFile save,
        IProgress<BuildProgress>? progress, CancellationToken cancellationToken)
    {
        if (_pages is null) return null;
        try
        {
            // A missing or unparsable SaveManagedClubId is passed on as club 0.
            uint saving = DesktopCareerFiles.ReadMeta(converted).TryGetValue("SaveManagedClubId", out string? id)
                && uint.TryParse(id, out uint managed) ? managed : 0;
            var report = progress is null ? null : new Progress<string>(detail =>
                progress.Report(new BuildProgress("Preparing pages", detail, 1)));
            return await _pages.PrepareAsync(converted, save.Path, source.Folder, saving, report, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure except cancellation becomes the summary text, so pages never fail the
            // build. Cancellation still propagates.
            return $"pages not prepared ({e.Message})";
        }
    }

    /// <summary>Prepare the pages of the career already open — the staff browser's
    /// "Update pages" affordance, for a career whose import predates the pages.</summary>
    public async Task<BuildOutcome> RefreshPagesAsync(FmDatabaseVersion source, SaveGameFile save,
        IProgress<BuildProgress>? progress, CancellationToken cancellationToken)
    {
        string career = _database.DatabasePath;
        // A career must be open and its file must still exist on disk.
        if (career.Length == 0 || !File.Exists(career))
            throw new InvalidOperationException("No career is open to file the pages in.");
        string pagesSummary = await PreparePagesAsync(career, source, save,
            progress, cancellationToken) ?? "pages not prepared";
        return new BuildOutcome(career, source.Version, save.Name, FullRebuild: false, pagesSummary);
    }

    /// <summary>Delete the outcome history as a file-level maintenance operation: closes the
    /// open database only when it is the file being cleared, and reopens it afterwards.</summary>
    public SeasonHistoryCounts ClearSeasonHistory(string databasePath)
    {
        // Only an open database whose full path matches the target, compared case-insensitively,
        // is closed. With nothing open the paths compare equal, but the trailing length check
        // keeps closingHeld false, so nothing is reopened afterwards.
        bool closingHeld = string.Equals(Path.GetFullPath(_database.DatabasePath.Length == 0 ? databasePath : _database.DatabasePath),
            Path.GetFullPath(databasePath), StringComparison.OrdinalIgnoreCase) && _database.DatabasePath.Length > 0;
        if (closingHeld) _database.Close();
        // The finally reopens the file even when the clear throws, so the held database is never
        // left closed.
        try { return SeasonHistory.Clear(databasePath); }
        finally { if (closingHeld) _database.Open(databasePath); }
    }

    /// <summary>
    /// The save date a database's import last ran through, read from its file's metadata.
    /// </summary>
    private static DateOnly? ReadImportedSaveGameDate(string databasePath)
    {
        // A missing key, or text not exactly in yyyy-MM-dd form, gives null, which counts as "not
        // behind" in OpenOrBuildAsync.
        if (!DesktopCareerFiles.ReadMeta(databasePath).TryGetValue("SaveGameDate", out string? text)) return null;
        return DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly date) ? date : null;
    }

    /// <summary>
    /// In-process derived passes, reported in stages and fed into their share of the
    /// bar. The split of "ranking" and "indexing" inside the stage is the library's
    /// own; the callers only see a fraction and a label.
    /// </summary>
    private async Task<DerivedResults> RunDerivedPassesAsync(string working,
        StageShares shares, IProgress<BuildProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The prior file is passed only when it exists on disk.
        string prior = DecodedCareerBuilder.PriorPath(working);
        return await DerivedPasses.RunAsync(working, DerivedRelay(shares, progress),
            cancellationToken, _projection?.Invoke(), File.Exists(prior) ? prior : null);
    }

    private static Relay? DerivedRelay(StageShares shares, IProgress<BuildProgress>? progress) =>
        progress is null ? null : new Relay(p =>
        {
            (string stage, double from, double span) = p.Stage switch
            {
                DerivedStage.Columns => ("Preparing columns", shares.AfterPrune, 0),
                DerivedStage.SeasonStats => ("Ranking season statistics", shares.AfterPrune, 0),
                DerivedStage.Indexing => ("Indexing", shares.AfterPrune, shares.Index),
                DerivedStage.Scoring => ("Scoring", shares.AfterIndex, shares.Score),
                DerivedStage.Projecting => ("Projecting", shares.AfterScore, shares.Project),
                DerivedStage.Calibrating => ("Calibrating", shares.AfterProject, shares.Calibrate),
                DerivedStage.Price => ("Pricing", 1, 0),
                DerivedStage.JoinLikelihood => ("Likelihood to join", 1, 0),
                DerivedStage.Writing => ("Writing results", 1, 0),
                _ => (ReleaseFeatures.WorkPermits ? "Work permit" : "Squad registration", 1, 0),
            };
            // The stage fraction maps into that stage's slice of the bar. For example, Indexing at
            // 0.5 under Everyone reports 0.43 + 0.30 × 0.5 = 0.58. Preparing and Ranking have zero
            // span, so they hold at AfterPrune. Pricing and the later stages stay pinned at 1.
            progress.Report(new BuildProgress(stage, p.Detail, from + span * p.Fraction));
        });

    /// <summary>
    /// Runs the staff projection alongside the core and derived passes, appending
    /// its count to their progress labels.
    /// </summary>
    internal sealed class StaffOverlap
    {
        /// <summary>
        /// This one lock guards _pass, _staff, _passesDone, _stored and every report, so a staff
        /// count and a pass label are never written out interleaved.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly Func<string, string?, IProgress<(int, int)>?, CancellationToken, Func<Task<string>>>? _begin;
        private readonly IProgress<BuildProgress>? _bar;
        private readonly double _at;
        private readonly CancellationToken _cancellationToken;
        private Func<Task<string>>? _store;
        private string? _failed;
        private BuildProgress? _pass;
        /// <summary>The staff count, held until a label is reported to add it on.</summary>
        private (int Done, int Total)? _staff;
        private bool _passesDone, _stored;

        public StaffOverlap(Func<string, string?, IProgress<(int, int)>?, CancellationToken, Func<Task<string>>>? begin,
            IProgress<BuildProgress>? bar, double at, CancellationToken cancellationToken)
        { _begin = begin; _bar = bar; _at = at; _cancellationToken = cancellationToken; }

        /// <summary>What the core and derived calls report against: the same label as
        /// always, with the staff count appended while it is counting. Remembered, so a
        /// count that arrives between labels still has something to be written alongside.</summary>
        public IProgress<BuildProgress>? Bar =>
            _bar is null || _begin is null ? _bar : new Relay<BuildProgress>(p =>
            {
                // The last label is kept so that a staff count arriving later can re-report it
                // with the count appended.
                lock (_gate) { _pass = p; _bar.Report(Alongside(p)); }
            });

        /// <summary>Start the staff projection's own read-only walk. The caller awaits
        /// <see cref="StoreAsync"/> once the core pass exits, whether it produced a file
        /// or not.</summary>
        public void Begin(string working)
        {
            // Starting is idempotent, and a failed start is recorded rather than retried.
            if (_begin is null || _store is not null || _failed is not null) return;
            string prior = DecodedCareerBuilder.PriorPath(working);
            try
            {
                // Calling _begin starts the walk now. The returned function performs the write
                // when StoreAsync awaits it.
                _store = _begin(working, File.Exists(prior) ? prior : null,
                    new Relay<(int, int)>(Staff), _cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            { _failed = $"staff projection failed ({e.Message})"; }
        }

        /// <summary>Await the projection's own write and leave its count on the bar it
        /// shared. Starts the walk first if it has not been started.</summary>
        public async Task<string?> StoreAsync(string working)
        {
            if (_begin is null) return null;
            Begin(working);
            lock (_gate)
            {
                _passesDone = true;
                if (_bar is not null)
                    _bar.Report(new BuildProgress("Projecting staff", Count() ?? "", _at));
            }
            // Begin always leaves either _failed or _store set, so the null-forgiving call holds.
            // The finally marks the projection stored, after which late counts are dropped and
            // labels go out unchanged.
            try { return _failed ?? await _store!(); }
            catch (Exception e) when (e is not OperationCanceledException)
            { return $"staff projection failed ({e.Message})"; }
            finally { lock (_gate) _stored = true; }
        }

        private void Staff((int Done, int Total) value)
        {
            // Under the same lock the labels re-report under.
            lock (_gate)
            {
                // Counts arriving after the store has finished are ignored.
                if (_stored)
                    return;
                _staff = value;
                if (_bar is null)
                    return;
                // Once the passes are done there is no label to append to, so the count is painted
                // alone.
                if (_passesDone)
                    // Nothing is left to label: paint the count alone, wherever it lands.
                    _bar.Report(new BuildProgress("Projecting staff", Count()!, _at));
                else if (_pass is { } p)
                    _bar.Report(Alongside(p));
            }
        }

        private BuildProgress Alongside(BuildProgress pass)
        {
            string? count = Count();
            return count is null || _stored ? pass : pass with
                { Detail = pass.Detail.Length == 0 ? $"projecting staff {count}" : pass.Detail + $" · projecting staff {count}" };
        }

        /// <summary>
        /// The count is formatted with culture group separators, for example 1,234/5,000 in an
        /// English culture. It is null until the first count arrives.
        /// </summary>
        private string? Count() => _staff is var (done, total) ? $"{done:N0}/{total:N0}" : null;
    }

    private sealed class Relay<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }

    private sealed class Relay(Action<DerivedProgress> handler) : IProgress<DerivedProgress>
    {
        public void Report(DerivedProgress value) => handler(value);
    }
}
