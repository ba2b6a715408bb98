using System.Text.Json;
using IxreVia.Contracts;
using IxreVia.Contracts.Careers;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Players;
using FMDatabase;
using FMPlayerDb;

namespace FMDbApp.Services;

public sealed class PlayerDatabaseService : IDisposable
{
    private static readonly IReadOnlyDictionary<string, string> EmptyMeta = new Dictionary<string, string>();

    /// <summary>
    /// Serialises opening and closing the database. Reads do not take it; the open career's
    /// own gate keeps them apart from Close.
    /// </summary>
    private readonly Lock _lifecycle = new();

    private OpenCareer? _open;

    public string DatabasePath { get; private set; } = "";
    public string SaveName { get; private set; } = "";

    /// <summary>
    /// The save file the open database's career began from. Set from the import receipt, or
    /// found by the save's name. Empty when no save file is known.
    /// </summary>
    public string SavePath { get; private set; } = "";

    public string StatusLine { get; private set; } = "No database yet — use Import to build one from a database version and a save game.";
    public bool IsAvailable => Volatile.Read(ref _open) is not null;

    /// <summary>Increased after each close, so callers can re-render without the database.</summary>
    public int Generation { get; private set; }

    /// <summary>The save's in-game date, from the import receipt. <c>null</c> until a save has been applied.</summary>
    public DateOnly? SaveGameDate { get; private set; }

    /// <summary>The game's id for the career the save belonged to; 0 until a save has been applied.</summary>
    public uint SaveCareerId { get; private set; }

    /// <summary>The save's name and in-game date, ready to show. Empty before a save is applied.</summary>
    public string SaveLabel => SaveName.Length == 0 ? ""
        : SaveGameDate is { } date ? $"{SaveName} ({date:d MMM yyyy})"
        : SaveName;

    /// <summary>Players in the open career database, 0 while none is open.</summary>
    public int PlayerCount { get; private set; }

    /// <summary>
    /// Opens the player database. <paramref name="path"/> overrides the remembered one.
    /// </summary>
    public bool Open(string? path = null)
    {
        // Lock lets the same thread enter again, so the Close inside OpenCore re-enters this scope
        // instead of deadlocking.
        using var _ = _lifecycle.EnterScope();
        return OpenCore(path);
    }

    /// <summary>Opens the remembered database when nothing is open yet; an already-open one is left alone.</summary>
    public bool EnsureOpen()
    {
        // Unlocked fast path. The check is repeated under the lock so two callers racing here
        // never both open.
        if (IsAvailable) return true;
        using var _ = _lifecycle.EnterScope();
        return IsAvailable || OpenCore(null);
    }

    private bool OpenCore(string? path)
    {
        // This runs before DatabasePath is replaced, so the handle released is the previous
        // database's. It also bumps Generation, even when the open then fails.
        Close();

        DatabasePath = path ?? DatabaseCatalog.LastOpened() ?? "";
        if (DatabasePath.Length == 0)
        {
            StatusLine = "No database yet — use Import to build one from a database version and a save game.";
            return false;
        }

        // A legacy career file is converted once, so every later open treats it as any other career.
        if (DesktopCareerFiles.IsLegacy(DatabasePath))
        {
            try
            {
                DatabasePath = DesktopCareerFiles.Upgrade(DatabasePath);
            }
            catch (Exception ex)
            {
                StatusLine = $"Could not convert {DatabasePath} to the new career format: {ex.Message}";
                return false;
            }
        }

        if (!File.Exists(DatabasePath))
        {
            StatusLine = $"No player database at {DatabasePath}. Use Import to build one.";
            return false;
        }

        PlayerQuery? query = null;
        try
        {
            query = new PlayerQuery(DatabasePath);
            var meta = query.ReadMeta();
            meta.TryGetValue("PlayerCount", out var playerCount);
            meta.TryGetValue("GameDatabaseVersion", out var version);
            meta.TryGetValue("SaveName", out var saveName);
            meta.TryGetValue("SaveGameDate", out var saveDate);
            meta.TryGetValue("SaveCareerId", out var saveCareerId);
            meta.TryGetValue("SavePath", out var savePath);

            // A database built by an older importer lacks columns the reads require. Refuse it
            // up front rather than failing the first time a page asks for one of them.
            var missing = PlayerQuerySchemaCheck.MissingColumns(query);
            if (missing.Count > 0)
            {
                // _open is already null here, so Close only releases this path's handle and clears
                // the save fields.
                query.Dispose();
                Close();
                StatusLine = $"{DatabasePath} was built by an older version of the importer — it is missing " +
                             $"{missing.Count} column(s), including {string.Join(", ", System.Linq.Enumerable.Take(missing, 3))}. " +
                             "Import it again.";
                return false;
            }

            // Rows present but scores missing means the import died between
            // inserting rows and writing the Computed stage — discard rather than
            // serve a database that shows zeros everywhere.
            if (!query.HasComputedColumns())
            {
                query.Dispose();
                Close();
                StatusLine = $"{DatabasePath} holds imported rows but was never scored — the import did not finish. Import it again.";
                return false;
            }

            SaveName = saveName ?? "";
            // A missing date gives null rather than a default day.
            SaveGameDate = DateOnly.TryParse(saveDate, out var day) ? day : null;
            // A missing or malformed count shows as 0.
            PlayerCount = int.TryParse(playerCount, out var count) ? count : 0;
            SaveCareerId = ResolveCareerId(saveCareerId, savePath, SaveName);
            SavePath = ResolveSavePath(savePath, SaveName);

            // A database built before the receipt existed has no id of its own; resolving it once
            // lets every later open reuse the value instead of re-reading the save each time.
            if (SaveCareerId != 0)
            {
                static bool Unchanged(string? stored, uint expected) =>
                    uint.TryParse(stored, out var id) && id == expected;

                // Writes only when the stored text differs. A failed write is swallowed, so the
                // next open resolves the id again.
                if (!Unchanged(saveCareerId, SaveCareerId)) StampCareerId(DatabasePath, SaveCareerId);
            }

            var when = SaveName.Length == 0 ? "no save applied — career-start values"
                     : SaveGameDate is { } d ? $"save {SaveName} · {d:d MMM yyyy}"
                     : $"save {SaveName}";
            StatusLine = $"FM database {version} · {playerCount} players · {when}";

            DatabaseCatalog.RecordLastOpened(DatabasePath);
            // Published only after every check has passed, so a read never sees a half-opened
            // career.
            Volatile.Write(ref _open, new OpenCareer(query));
            return true;
        }
        catch (Exception ex)
        {
            query?.Dispose();
            // Open may have created the file before this failed; without this the
            // leftover stub blocks every later read.
            DuckCareer.Release(DatabasePath);
            StatusLine = $"Could not open {DatabasePath}: {ex.Message}";
            return false;
        }
    }

    private static string ResolveSavePath(string? savePath, string saveName)
    {
        try
        {
            // The receipt's path wins. Otherwise the save is looked up by name, e.g. "Career"
            // becomes SaveFolder/Career.fm.
            if (savePath is { Length: > 0 } && File.Exists(savePath)) return savePath;
            if (saveName.Length > 0)
            {
                var byName = Path.Combine(DatabaseCatalog.SaveFolder, saveName + ".fm");
                if (File.Exists(byName)) return byName;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return "";
    }

    /// <summary>The id stored in the import receipt, or — for a database that predates it — read from the save.</summary>
    private static uint ResolveCareerId(string? metaValue, string? savePath, string saveName)
    {
        // A stored 0 counts as absent and falls through to the save header.
        if (uint.TryParse(metaValue, out var stored) && stored != 0) return stored;

        try
        {
            var path = savePath is { Length: > 0 } && File.Exists(savePath) ? savePath
                       : saveName.Length > 0
                           ? Path.Combine(DatabaseCatalog.SaveFolder, saveName + ".fm")
                           : null;
            return path != null && File.Exists(path) ? SaveHeaderReader.TryRead(path)?.CareerId ?? 0 : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    private static void StampCareerId(string path, uint careerId)
    {
        try { DesktopCareerFiles.WriteMeta(path, new Dictionary<string, string> { ["SaveCareerId"] = careerId.ToString() }); }
        catch (Exception) { }
    }

    /// <summary>
    /// A pool of query connections, one per concurrent reader, and the count of reads in flight.
    /// Every method that touches the pool takes its gate.
    /// </summary>
    private sealed class OpenCareer : IDisposable
    {
        private readonly object _gate = new();
        private readonly Stack<PlayerQuery> _idle;
        private readonly List<PlayerQuery> _all;
        private readonly PlayerQuery _first;
        private int _reading;
        private bool _closing;

        public OpenCareer(PlayerQuery first)
        {
            // _first stays in _all for the pool's whole life and is the source every extra
            // connection forks from.
            _first = first;
            // The first reader reuses the connection that opened the database.
            _idle = new Stack<PlayerQuery>([first]);
            _all = [first];
            SupportsProjectedAttributes = first.SupportsProjectedAttributes;
        }

        public bool SupportsProjectedAttributes { get; }

        /// <summary>Marks the career busy; false once Close has begun and no more reads may start.</summary>
        public bool TryEnter()
        {
            lock (_gate)
            {
                if (_closing) return false;
                _reading++;
                return true;
            }
        }

        public void Exit()
        {
            lock (_gate)
            {
                _reading--;
                // Only the last reader to leave during a close wakes the waiting Dispose.
                if (_reading == 0 && _closing) Monitor.PulseAll(_gate);
            }
        }

        /// <summary>
        /// The pool only grows, to the peak number of concurrent reads, and never shrinks until
        /// Dispose.
        /// </summary>
        public PlayerQuery Rent()
        {
            // Fork opens a new connection, so it runs outside the lock.
            lock (_gate)
                if (_idle.TryPop(out var idle)) return idle;

            var made = _first.Fork();
            lock (_gate) _all.Add(made);
            return made;
        }

        public void Return(PlayerQuery query)
        {
            lock (_gate) _idle.Push(query);
        }

        /// <summary>Waits for every read to finish, then drops and closes each reader.</summary>
        public void Dispose()
        {
            List<PlayerQuery> all;
            lock (_gate)
            {
                // Set before waiting, so TryEnter refuses new reads while the count drains.
                _closing = true;
                while (_reading > 0) Monitor.Wait(_gate);
                all = _all.ToList();
                _all.Clear();
                _idle.Clear();
            }

            // Disposed outside the lock, from a copy, so a slow close does not hold the gate.
            foreach (var query in all) query.Dispose();
        }
    }

    /// <summary>
    /// Pages players out of the open database.
    /// </summary>
    public PlayerPage Query(PlayerFilter filter, IReadOnlyList<SortSpec> sort, int skip, int take,
        IReadOnlyCollection<string>? columns = null) =>
        Use(query => query.Query(filter, sort, skip, take, columns),
            new PlayerPage(Array.Empty<PlayerRow>(), 0, skip, take));

    /// <summary>Metadata written during import. Empty until an import has run.</summary>
    public IReadOnlyDictionary<string, string> ReadMeta() =>
        Use(query => query.ReadMeta(), EmptyMeta);

    /// <summary>The managed club's id recorded at import; 0 when there is no database or no club.</summary>
    public uint ManagedClubId()
    {
        // Unlike the other reads, this opens the remembered database when nothing is open.
        if (!EnsureOpen()) return 0;

        return Use(q => q.ReadMeta(), EmptyMeta)
            .TryGetValue("SaveManagedClubId", out var raw) && uint.TryParse(raw, out var id) ? id : 0u;
    }

    /// <summary>The club squad's import-time rows, in stored order; empty when none was recorded.</summary>
    public IReadOnlyList<ImportedSquadPlayer> ReadSquadPlayers() =>
        Use(query => query.ReadSquadPlayers(), Array.Empty<ImportedSquadPlayer>());

    /// <summary>Regens added after the given holder id.</summary>
    public IReadOnlyList<NewRegenSighting> ReadNewRegens(long afterHolderId) =>
        Use(query => query.ReadNewRegens(afterHolderId), Array.Empty<NewRegenSighting>());

    /// <summary>Every team's three-letter code, keyed by team id.</summary>
    public IReadOnlyDictionary<uint, string> ReadTeamCodes() => Use(query => query.ReadTeamCodes(), new Dictionary<uint, string>());

    /// <summary>Every competition recorded at import.</summary>
    public IReadOnlyList<ImportedCompetition> ReadCompetitions() =>
        Use(query => query.ReadCompetitions(), Array.Empty<ImportedCompetition>());

    /// <summary>One player's full data by unique id; <c>null</c> when absent.</summary>
    public PlayerRow? FindById(long uniqueId) => Use(query => query.FindById(uniqueId), null);

    public IReadOnlyDictionary<long, int> ProjectedAbilities(IReadOnlyCollection<long> uniqueIds)
        => Use(query => query.ProjectedAbilities(uniqueIds), null) ?? new Dictionary<long, int>();

    public (PlayerRow Player, int CurrentAbility)? FindProjected(long uniqueId) =>
        Use<(PlayerRow Player, int CurrentAbility)?>(q =>
        {
            // Returns null when the database lacks projected attributes, rather than a row scored
            // the plain way.
            var row = q.SupportsProjectedAttributes
                ? q.Query(new PlayerFilter { UniqueIds = [uniqueId], UseProjectedAttributes = true }, [], 0, 1)
                    .Rows.FirstOrDefault()
                : null;
            if (row is null) return null;
            // With no projected ability for the id, the row's own CurrentAbility stands in.
            var current = q.ProjectedAbilities([uniqueId]).TryGetValue(uniqueId, out var projected)
                ? projected : row.CurrentAbility;
            return (row, current);
        }, null);

    /// <summary>Whether the open database's scoring carries the real current-attribute projection.</summary>
    public bool SupportsProjectedAttributes => Volatile.Read(ref _open)?.SupportsProjectedAttributes ?? false;

    /// <summary>Runs an arbitrary read against the open query connection.</summary>
    public T? Read<T>(Func<PlayerQuery, T> read) => Use(read, default!);

    /// <summary>
    /// Whether the open database carries in-game stat history.
    /// </summary>
    public bool HasSeasonStats() => Use(query => query.HasSeasonStats(), false);

    public IReadOnlyList<string> Seasons() => Use(query => query.ReadSeasons(), Array.Empty<string>());

    public IReadOnlyList<LeagueOptionDto> Leagues() =>
        Use(query => query.ReadLeagues(), Array.Empty<LeagueOptionDto>());

    /// <summary>
    /// The (League, Division) scopes the imported history covers.
    /// </summary>
    public IReadOnlyList<string> ScopeKeys() => Use(query => query.ReadScopeKeys(), Array.Empty<string>());

    public long SeasonStatRowCount() => Use(query => query.CountSeasonStatRows(), 0);

    public SeasonStatsPage QuerySeasonStats(SeasonStatsFilter filter, SortSpec sort, int take) =>
        Use(query => query.QuerySeasonStats(filter, sort, take), new SeasonStatsPage(Array.Empty<SeasonStatRow>(), 0));

    public PlayerRow? FindSeasonAttributes(long uniqueId, string season) =>
        Use(query => query.FindSeasonAttributes(uniqueId, season), null);

    public IReadOnlyList<PlayerSnapshotDto> ListSeasonSnapshots(long uniqueId) =>
        Use(query => query.ListSeasonSnapshots(uniqueId), Array.Empty<PlayerSnapshotDto>());


    /// <summary>
    /// Distinct nationalities present in the database.
    /// </summary>
    public IReadOnlyList<(int Id, string Name)> Nations() => Use(query => query.ReadNations(), Array.Empty<(int, string)>());

    /// <summary>Whether the imported history records any league stamp at all.</summary>
    public bool KnowsLoadedLeagues() => Use(query => query.KnowsLoadedLeagues(), false);

    /// <summary>
    /// Reports true when nothing is open or a close has begun.
    /// </summary>
    public bool HasUnloadedPlayers() => Use(query => query.HasUnloadedPlayers(), true);

    /// <summary>
    /// Closes the database. Waits out in-flight reads; no new ones start.
    /// </summary>
    public void Close()
    {
        using var _ = _lifecycle.EnterScope();
        CloseCore();
    }

    private void CloseCore()
    {
        // Exchange lets only one caller take the career, and new reads see null at once. Dispose
        // then blocks until in-flight reads have exited.
        Interlocked.Exchange(ref _open, null)?.Dispose();
        // Release our handle only now that every reader has gone — dropping it any
        // earlier could close the file another thread is still querying.
        if (DatabasePath.Length > 0) DuckCareer.Release(DatabasePath);
        SaveName = "";
        SaveGameDate = null;
        SaveCareerId = 0;
        SavePath = "";
        PlayerCount = 0;
        // Also increases when nothing was open, since every OpenCore starts with a close.
        Generation++;
    }

    public void Dispose()
    {
        Close();
    }

    private T Use<T>(Func<PlayerQuery, T> read, T none)
    {
        // One snapshot is used throughout, so a concurrent close cannot swap the career mid-read.
        var career = Volatile.Read(ref _open);
        // A null or closing career yields the fallback instead of throwing.
        if (career is null || !career.TryEnter()) return none;
        try
        {
            var query = career.Rent();
            try
            {
                return read(query);
            }
            finally
            {
                // The connection goes back before Exit, so Dispose never starts while it is still
                // out.
                career.Return(query);
            }
        }
        finally
        {
            // Always runs, even if Rent or the read throws, or a pending Close would wait forever.
            career.Exit();
        }
    }
}
