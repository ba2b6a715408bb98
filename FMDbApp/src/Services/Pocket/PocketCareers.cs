using System.Globalization;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Pocket;
using FMDbApp.Services.Pass;
using FMPlayerDb;
using FMPlugin.Contracts;
using Duck = DuckDB.NET.Data;

namespace FMDbApp.Services.Pocket;

/// <summary>
/// The career databases the phone can attach to. A copy holding the tables the phone
/// reads is built the first time one is picked, and kept under a name stamped with the
/// career file's time and size so it is built again only when the save changes.
/// </summary>
public sealed class PocketCareers
{
    private readonly EntitlementService entitlements;

    public PocketCareers(EntitlementService entitlements)
    {
        this.entitlements = entitlements;
    }

    private static string CopyFolder => Path.Combine(FmToolsFolders.RootFolder, "pocket", "copies");

    /// <summary>
    /// This is read on every use, so gaining or losing the pass affects the next list or copy.
    /// </summary>
    private bool PassProjections => entitlements.Has("projection");

    /// <summary>Every career in the database folder, newest first.</summary>
    public IReadOnlyList<(PocketCareerDto Info, string Path)> List()
    {
        string folder = DatabaseCatalog.Root;
        if (!Directory.Exists(folder))
        {
            return Array.Empty<(PocketCareerDto, string)>();
        }
        var found = new List<(PocketCareerDto Info, string Path)>();
        foreach (string path in Directory.EnumerateFiles(folder, "*.duckdb"))
        {
            try
            {
                found.Add((Describe(path), path));
            }
            catch (Exception)
            {
                // A file that cannot be read is left out rather than failing the list
            }
        }
        // BuiltUtc comes from the file's last write time in Describe, so "newest" means the most
        // recently saved.
        return found.OrderByDescending(f => f.Info.BuiltUtc).ToList();
    }

    /// <summary>The career a key names, if it is still in the folder.</summary>
    public (PocketCareerDto Info, string Path)? Find(string? key)
        => string.IsNullOrEmpty(key) ? null : List().Cast<(PocketCareerDto Info, string Path)?>().FirstOrDefault(c => c!.Value.Info.Key == key);

    /// <summary>
    /// The portable copy for a career. Tables the phone never reads are left behind.
    /// </summary>
    public async Task<FileInfo> CopyAsync(string careerPath, CancellationToken ct)
    {
        FileInfo info = new(careerPath);
        // This is read once so that the file name and the table filter below always agree with
        // each other.
        bool withPass = PassProjections;
        // A copy built without the pass lacks the projection tables, so a copy built
        // with it gets a name of its own
        string name = $"{Hash(info.FullName)}-{info.LastWriteTimeUtc.Ticks}-{info.Length}{(withPass ? "-pass" : "")}.duckdb";
        // The name takes the form "<16 hex chars>-<write ticks>-<byte length>[-pass].duckdb".
        // Re-saving the career changes the ticks or the length, and that forces a new build.
        string target = Path.Combine(CopyFolder, name);

        // The gate is static, so only one build runs at a time across every instance. A second
        // request for the same career waits and then finds the finished file instead of building
        // it again.
        await BuildGate.WaitAsync(ct);
        try
        {
            // This is checked inside the gate so that it sees the result of any build that ran
            // while this call was waiting.
            if (File.Exists(target))
            {
                return new FileInfo(target);
            }
            Directory.CreateDirectory(CopyFolder);
            string building = target + ".building";
            // A table is copied unless it is in LeftOut. Tables in PassOnly are copied only when
            // the pass is held.
            await Task.Run(
                () => DuckCareer.CopyTables(
                    careerPath,
                    building,
                    table => !LeftOut.Contains(table) && (withPass || !PassOnly.Contains(table))),
                ct);
            // Moving the finished file into place is the whole point of the build: the
            // name only ever appears once every table underneath it was written
            File.Move(building, target, overwrite: true);

            // Earlier copies of this career carry an older stamp, and nothing else will
            // ever pick them from the folder
            foreach (string stale in Directory.EnumerateFiles(CopyFolder, Hash(info.FullName) + "-*").Where(p => p != target))
            {
                // This only matches files with the same 16-character path hash, so copies of other
                // careers are never touched.
                TryDelete(stale);
            }
            return new FileInfo(target);
        }
        finally
        {
            BuildGate.Release();
        }
    }

    private PocketCareerDto Describe(string path)
    {
        using Duck.DuckDBConnection connection = DuckCareer.Open(path);
        IReadOnlyDictionary<string, string> meta = CareerReadSchema.ReadMeta(connection);
        // A file counts as copied when it holds a projection table. The flag reported below also
        // requires the pass to be held now.
        bool copied = CareerReadSchema.HasStaffProjection(connection) || DuckCareer.TableExists(connection, "player_projection");

        // A missing or non-numeric SaveCareerId becomes 0, and a 0 makes the key fall back to the
        // file path.
        long careerId = meta.TryGetValue("SaveCareerId", out string? careerIdText)
            && long.TryParse(careerIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
            ? parsed
            : 0;
        string gameDatabase = meta.GetValueOrDefault("GameDatabaseVersion") ?? Path.GetFileName(path);
        // Any value that does not start with "27", including the file-name fallback, is reported
        // as FM26.
        string version = gameDatabase.StartsWith("27", StringComparison.Ordinal) ? "FM27" : "FM26";
        // Gives "career:" plus the id, or "file:" plus the full path when there is no career id.
        string careerKey = careerId != 0 ? "career:" + careerId : "file:" + path;
        string fileName = Path.GetFileName(path);
        string name = meta.GetValueOrDefault("SaveName") is { Length: > 0 } saveName ? saveName : Path.GetFileNameWithoutExtension(path);
        string club = meta.GetValueOrDefault("SaveManagedClub") ?? string.Empty;
        // Only an exact yyyy-MM-dd value is accepted. Anything else, or a missing value, leaves
        // the date null.
        DateOnly? date = DateOnly.TryParseExact(
            meta.GetValueOrDefault("SaveGameDate"),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateOnly parsedDate)
            ? parsedDate
            : null;
        int people = int.TryParse(meta.GetValueOrDefault("PlayerCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPeople) ? parsedPeople : 0;

        return new PocketCareerDto(careerKey, fileName, name, club, version, date, people, new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero), copied && PassProjections);
    }

    /// <summary>
    /// The text is upper-cased first, so two spellings of one path that differ only in case give
    /// the same hash. The 16 hex characters are the first 8 bytes of the SHA-256.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.ToUpperInvariant()))).Substring(0, 16);

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // A stale copy that failed to go is only disk space, and is removed next build
        }
    }

    /// <summary>
    /// Tables a copy leaves out: season history, person relationships and languages,
    /// and the import journal.
    /// </summary>
    private static readonly HashSet<string> LeftOut = new(StringComparer.OrdinalIgnoreCase)
    {
        "player_season_stats", "player_season_attributes", "player_season_percentile",
        "season_files", "save_person_relationship", "save_person_language",
        "save_person_language_level", "save_person_nation_familiarity",
        "import_log", "unidentified_players"
    };

    /// <summary>
    /// Tables only the Pass copy builds: the player projections with their filters,
    /// and the staff projection.
    /// </summary>
    private static readonly HashSet<string> PassOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "player_projection", "player_projection_filter", "staff_projection",
    };

    private static readonly SemaphoreSlim BuildGate = new(1, 1);
}
