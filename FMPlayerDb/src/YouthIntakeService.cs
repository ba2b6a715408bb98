using System.Buffers.Binary;
using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;
using FMPlugin.Contracts;

namespace FMPlayerDb;

/// <summary>
/// The reference data youth intake looks people up by, loaded once for the session.
/// </summary>
public sealed record IntakeReferenceData(
    FMDatabase.NameTables Names,
    FMDatabase.NationTable Nations,
    FMDatabase.NationIndex NationCodes,
    int ClubNationId = 0)
{
    /// <summary>
    /// Display name for a dense national-team code, read through two tables.
    /// </summary>
    public string? NationName(int denseCode)
    {
        // Zero and negative codes mean no nation; the check comes before the uint cast so
        // negatives cannot wrap to large codes.
        if (denseCode <= 0)
        {
            return null;
        }

        var uid = NationCodes.NationId((uint)denseCode);
        // A looked-up id of 0 means the code has no nation.
        return uid == 0 ? null : Nations.Name(uid);
    }
}

/// <summary>
/// Loads a save's game database section and turns it into youth intake, backed by the
/// shipped database's name tables, clubs and nations.
/// </summary>
public sealed class YouthIntakeService : IDisposable
{
    /// <summary>
    /// Written into the club-map header and folded into its file name; changing it makes old caches
    /// miss or fail the header check.
    /// </summary>
    private const int ClubMapVersion = 1;

    private readonly string _cacheFolder = Path.Combine(FmToolsFolders.RootFolder, "dbcache");

    private MappedFile? _client;

    private NameTables? _names;
    private ClubTable? _clubs;
    private NationTable? _nations;
    private NationIndex? _nationIndex;
    private Dictionary<uint, uint>? _clubByUid;
    private YouthIntakeSave? _open;

    /// <summary>
    /// The stamp is the save's state when the image was pinned; a later change to the save stops
    /// the image from being used.
    /// </summary>
    private (string SavePath, (DateTime Write, long Length) Stamp, string ImagePath)? _image;

    private NationNameIndex? _nationNames;

    /// <summary>
    /// Version folded into the nation-names cache file name.
    /// </summary>
    private const int NationNamesVersion = 1;

    private (DateTime Write, long Length) _openStamp;

    /// <summary>
    /// The folder saves are looked for in by default.
    /// </summary>
    public string DefaultSaveFolder => DatabaseCatalog.SaveFolder;

    /// <summary>The save most recently passed to <see cref="Open"/>, if any.</summary>
    public YouthIntakeSave? Current => _open;

    /// <summary>
    /// Pins the memory mapping to "decompressed player section at
    /// <paramref name="imagePath"/>" for the save at <paramref name="savePath"/>, so
    /// <see cref="Open"/> reuses an existing decompressed copy instead of writing the
    /// whole section out to the plugin cache again.
    /// </summary>
    public void UseDecompressed(string savePath, string imagePath)
        => _image = (savePath, FileStamp(savePath), imagePath);

    public IntakeReferenceData EnsureReferenceData()
    {
        EnsureTables();
        return new IntakeReferenceData(_names!, _nations!, _nationIndex!);
    }

    /// <summary>Reference data carrying the managed club's nation, or 0 when there is
    /// none.</summary>
    public IntakeReferenceData EnsureReferenceData(uint managedClubId)
    {
        EnsureTables();
        // 0 when no club is managed or the club id is not in the shipped club table.
        var nationId = managedClubId == 0 ? 0
            : _clubs!.Find(managedClubId) is { } club ? club.NationId : 0;
        return new IntakeReferenceData(_names!, _nations!, _nationIndex!, nationId);
    }

    public NameTables EnsureNameTables() => EnsureReferenceData().Names;

    /// <summary>
    /// Nation names counted from the shipped people database, built once per database
    /// version and cached beside the other tables.
    /// </summary>
    public NationNameIndex EnsureNationNames(
        IProgress<YouthIntakeProgress>? progress = null)
    {
        if (_nationNames is not null)
        {
            return _nationNames;
        }

        var install = EnsureTables();
        // The file name carries the database version and NationNamesVersion, so a new version or a
        // bumped constant builds a fresh index.
        var cachePath = Path.Combine(
            _cacheFolder,
            $"nation_names_{install.Version}_v{NationNamesVersion}.json");

        // Null from Load means no usable cache, so the index is rebuilt.
        var cached = NationNameIndex.Load(cachePath);
        if (cached is not null)
        {
            return _nationNames = cached;
        }

        progress?.Report(new YouthIntakeProgress(
            "Counting names by nation from the shipped database (first run only)…",
            0.03));

        using PeopleDatabase people = PeopleDatabase.Open(
            ZstdContainer.EnsureDecompressed(install.PeopleDb,
                Path.Combine(_cacheFolder, "people_db_" + install.Version + ".bin")),
            PersonRecordLayout.ForDatabaseVersion(install.Version));

        var built = NationNameIndex.Build(people,
            new Progress<string>(message => progress?.Report(
                new YouthIntakeProgress(message, 0.05))));

        built.Save(cachePath);
        return _nationNames = built;
    }

    public YouthIntakeSave Open(string savePath, IProgress<YouthIntakeProgress>? progress = null)
    {
        if (!File.Exists(savePath))
        {
            throw new FileNotFoundException("No such save: " + savePath);
        }

        // The previous save is disposed first; if anything below throws, no save is left open.
        _open?.Dispose();
        _open = null;
        Directory.CreateDirectory(_cacheFolder);

        progress?.Report(new YouthIntakeProgress("Reading the shipped database…", 0.02));
        // Builds the club map before the header is read; YouthIntakeSave.Open needs _clubByUid
        // filled.
        EnsureDatabase(progress);

        progress?.Report(new YouthIntakeProgress("Reading the save header…", 0.04));
        var header = SaveHeaderReader.TryRead(savePath)
            ?? throw new InvalidDataException(Path.GetFileName(savePath)
                                              + " is not a readable Football Manager save.");

        _open = YouthIntakeSave.Open(
            savePath,
            MapGameDb(savePath, progress),
            header,
            _names!,
            _clubs!,
            _nations!,
            _nationIndex!,
            _clubByUid!,
            progress);
        // Taken only after a successful open, for OpenCurrent to compare against.
        _openStamp = FileStamp(savePath);
        return _open;
    }

    /// <summary>
    /// <see cref="Open"/> unless <paramref name="savePath"/> is already the open save and
    /// its file has not changed since, in which case the open one is returned as is.
    /// </summary>
    public YouthIntakeSave OpenCurrent(
        string savePath,
        IProgress<YouthIntakeProgress>? progress = null)
    {
        var existing = _open;
        // Paths compare without case; an unchanged stamp stands in for an unchanged file.
        if (existing is not null
            && string.Equals(existing.SavePath, savePath, StringComparison.OrdinalIgnoreCase)
            && _openStamp == FileStamp(savePath))
        {
            return existing;
        }

        return Open(savePath, progress);
    }

    /// <summary>
    /// File modification time and length as one cheap identity for "is this still the
    /// same file" without keeping the whole file in memory to compare.
    /// </summary>
    private static (DateTime Write, long Length) FileStamp(string path)
    {
        var info = new FileInfo(path);
        // A missing file gets length -1, so it never matches the stamp of an existing file.
        return (info.LastWriteTimeUtc, info.Exists ? info.Length : -1);
    }

    /// <summary>
    /// Maps the game-database section out of the pinned decompressed image while it is
    /// still current; falls back to decompressing it from the save when no image is
    /// available, is stale, or isn't readable.
    /// </summary>
    private MappedFile MapGameDb(string savePath, IProgress<YouthIntakeProgress>? progress)
    {
        // The image is used only for the same save, unchanged since pinning, with the image
        // present and written no earlier than the save.
        if (_image is { } pinned
            && string.Equals(pinned.SavePath, savePath, StringComparison.OrdinalIgnoreCase)
            && pinned.Stamp == FileStamp(savePath)
            && File.Exists(pinned.ImagePath)
            && File.GetLastWriteTimeUtc(pinned.ImagePath) >= pinned.Stamp.Write)
        {
            try
            {
                // The section's offset and length are read from the save's directory on every
                // call, not kept with the pin.
                var directory = SaveSectionWriter.ParseDirectory(
                    SaveSectionWriter.ReadDirectoryBlob(savePath));
                var (offset, length) = SaveSectionWriter.ImageRange(directory, "game_db.dat");
                return MappedFile.Section(pinned.ImagePath, offset, length);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                                              or UnauthorizedAccessException)
            {
                // fall through to the decompress-from-source path below
            }
        }

        return new MappedFile(EnsureGameDb(savePath, progress));
    }

    /// <summary>
    /// Returns the uncompressed game-database section as a memory-mappable file,
    /// decompressing it once per (save, write time) and caching it under the plugin's own
    /// folder.
    /// </summary>
    private string EnsureGameDb(string savePath, IProgress<YouthIntakeProgress>? progress)
    {
        // The save's write time in hex ticks is part of the name, e.g. save "Career" with ticks
        // 0x1F becomes "Career_1F_game_db.bin"; a resave gives a new name.
        var writeTicks = File.GetLastWriteTimeUtc(savePath).Ticks;
        var name = Path.GetFileNameWithoutExtension(savePath);
        var cachePath = Path.Combine(_cacheFolder, $"{Sanitise(name)}_{writeTicks:X}_game_db.bin");
        if (File.Exists(cachePath))
        {
            return cachePath;
        }

        // Older extracts for the same save name are removed; one that is locked is left in place.
        foreach (var stale in Directory.EnumerateFiles(_cacheFolder, Sanitise(name) + "_*_game_db.bin"))
        {
            try { File.Delete(stale); }
            catch (IOException) { }
        }

        progress?.Report(new YouthIntakeProgress(
            "Decompressing the save's player section (this takes a while the first time)…", 0.06));

        // Extracting to a .partial file and moving it means an interrupted extract never leaves a
        // file at cachePath for the check above to accept.
        var partial = cachePath + ".partial";
        SaveSectionWriter.ExtractSection(savePath, "game_db.dat", partial);
        File.Move(partial, cachePath, overwrite: true);
        return cachePath;
    }

    /// <summary>
    /// Every character invalid in a file name becomes '_', e.g. "a:b" becomes "a_b".
    /// </summary>
    private static string Sanitise(string name) =>
        new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    private void EnsureDatabase(IProgress<YouthIntakeProgress>? progress)
    {
        // A filled club map means the database is already loaded.
        if (_clubByUid is not null)
        {
            return;
        }

        var install = EnsureTables();
        _clubByUid = LoadClubMap(install, progress);
    }

    /// <summary>
    /// The shipped name tables, clubs and nations, read once; split from
    /// <see cref="EnsureDatabase"/> so a consumer that needs only the reference data
    /// doesn't pay for the club map.
    /// </summary>
    private FmDatabaseVersion EnsureTables()
    {
        // The install is looked up on every call, even when the tables are loaded, and throws if
        // none is found.
        var install = FmInstall.FindDefault()
            ?? throw new InvalidOperationException(
                "Could not find a " + FmInstall.ActiveGame.Name + " installation, and the shipped "
                + "database is needed to read names, clubs and nations out of a save.");

        // _names stands for all the tables, which are always set together below.
        if (_names is not null)
        {
            return install;
        }

        Directory.CreateDirectory(_cacheFolder);
        var clientPath = ZstdContainer.EnsureDecompressed(
            install.ClientDb, Path.Combine(_cacheFolder, "client_db_" + install.Version + ".bin"));
        // Any earlier mapping is released before the new one replaces it.
        _client?.Dispose();
        _client = new MappedFile(clientPath);
        _names = NameTables.Build(_client);
        _clubs = ClubTable.Build(_client);
        _nations = NationTable.Load();
        _nationIndex = NationIndex.Load();
        return install;
    }

    /// <summary>
    /// Maps each person's unique id to their current club, built once per database
    /// version from the shipped people database and cached on disk.
    /// </summary>
    private Dictionary<uint, uint> LoadClubMap(FmDatabaseVersion install,
                                               IProgress<YouthIntakeProgress>? progress)
    {
        var cachePath = Path.Combine(
            _cacheFolder, $"club_by_uid_{install.Version}_v{ClubMapVersion}.bin");
        if (File.Exists(cachePath))
        {
            try
            {
                return ReadClubMap(cachePath);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                // An unreadable or mismatched cache is deleted and rebuilt from the people
                // database.
                File.Delete(cachePath);
            }
        }

        progress?.Report(new YouthIntakeProgress(
            "Building the club index from the shipped database (first run only)…", 0.03));

        using var people = PeopleDatabase.Open(
            ZstdContainer.EnsureDecompressed(
                install.PeopleDb, Path.Combine(_cacheFolder, "people_db_" + install.Version + ".bin")),
            PersonRecordLayout.ForDatabaseVersion(install.Version));

        // The capacity only presizes; the map grows past it.
        var map = new Dictionary<uint, uint>(capacity: 500_000);
        foreach (var record in people.EnumeratePeople())
        {
            var clubId = record.CurrentClubId;
            // People with no current club are left out, so a missing key means no club.
            if (clubId != 0)
            {
                // If a unique id repeats, the last record wins.
                map[record.UniqueId] = clubId;
            }
        }

        WriteClubMap(cachePath, map);
        return map;
    }

    private static Dictionary<uint, uint> ReadClubMap(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // The header is two little-endian int32s, version then count, followed by count pairs of
        // uint32 uid and club id at 8 bytes each: 3 entries make 8 + 3 × 8 = 32 bytes.
        Span<byte> header = stackalloc byte[8];
        stream.ReadExactly(header);
        if (BinaryPrimitives.ReadInt32LittleEndian(header) != ClubMapVersion)
        {
            throw new InvalidDataException("club map cache is from another layout");
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        // The bound limits the payload to 40,000,000 bytes before anything is allocated.
        if (count is < 0 or > 5_000_000)
        {
            throw new InvalidDataException("club map cache is not plausible");
        }

        var payload = new byte[count * 8];
        // A truncated file throws EndOfStreamException, an IOException, which LoadClubMap treats
        // as a bad cache.
        stream.ReadExactly(payload);
        var map = new Dictionary<uint, uint>(count);
        for (var i = 0; i < count; i++)
        {
            map[BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(i * 8))]
                = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(i * 8 + 4));
        }

        return map;
    }

    private static void WriteClubMap(string path, Dictionary<uint, uint> map)
    {
        var bytes = new byte[8 + map.Count * 8];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, ClubMapVersion);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), map.Count);
        var offset = 8;
        foreach (var (uid, clubId) in map)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset), uid);
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset + 4), clubId);
            offset += 8;
        }

        // Written to .partial and moved, so an interrupted write never leaves a short file under
        // the real name.
        var partial = path + ".partial";
        File.WriteAllBytes(partial, bytes);
        File.Move(partial, path, overwrite: true);
    }

    /// <summary>First free <c>&lt;Save&gt; Youth Intake N.fm</c> next to <paramref name="savePath"/>.</summary>
    public static string NextOutputPath(string savePath, string suffix = "Youth Intake")
    {
        var folder = Path.GetDirectoryName(savePath)!;
        var name = Path.GetFileNameWithoutExtension(savePath);
        // The first candidate has no number, then 2, 3 and so on: "Career Youth Intake.fm",
        // "Career Youth Intake 2.fm".
        for (var i = 1; ; i++)
        {
            var path = Path.Combine(folder, i == 1 ? $"{name} {suffix}.fm" : $"{name} {suffix} {i}.fm");
            if (!File.Exists(path))
            {
                return path;
            }
        }
    }

    public void Dispose()
    {
        // The open save is disposed before the client mapping the tables were built from.
        _open?.Dispose();
        _open = null;
        _client?.Dispose();
        _client = null;
    }
}
