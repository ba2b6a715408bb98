using System.Buffers.Binary;
using IxreVia.Contracts.Import;
using FMPlugin.Contracts;

namespace FMDatabase.Save;

/// <summary>
/// One save opened for the youth-intake pages: its managed club's intake boys, read from the
/// save's <c>game_db.dat</c>, the edits that reshape them, and the engine that writes those edits
/// into a copy of the save.
/// </summary>
/// <remarks>
/// The announced intake are the newgens in the managed club's teams that still carry a pool uid
/// (<see cref="PoolUidFloor"/> and up); the team holding most of them is the candidate bucket.
/// Once FM has made them players they carry ordinary newgen uids: the youngest cohort of those in
/// the club's teams that holds no contract yet is <see cref="Unsigned"/>.
/// </remarks>
public sealed class YouthIntakeSave : IDisposable
{
    /// <summary>The first uid of the pool band that announced intake boys carry.</summary>
    public const uint PoolUidFloor = 2_100_000_000u;

    private const uint PoolUidCeiling = 2_150_000_000u;
    private const int MaxCohortAge = 17;

    private readonly MappedFile _gameDb;
    private readonly NameTables _names;
    private readonly NationTable _nations;
    private readonly NationIndex _nationIndex;
    private readonly PersonRecordLayout _layout;
    private readonly IReadOnlyList<LiveRecord> _live;
    private readonly IReadOnlySet<ushort> _clubTeamCodes;
    private readonly Dictionary<uint, LiveBio?> _bios = new();
    private readonly Lazy<IReadOnlyList<NameTableEntry>> _nameRows;

    private YouthIntakeSave(string savePath, MappedFile gameDb, SaveHeader header, NameTables names,
        NationTable nations, NationIndex nationIndex, IReadOnlyList<LiveRecord> live,
        IReadOnlyList<SaveSquadTeam> teams, string managedClub)
    {
        SavePath = savePath;
        GameDate = header.GameDate;
        _gameDb = gameDb;
        _names = names;
        _nations = nations;
        _nationIndex = nationIndex;
        _layout = PersonRecordLayout.ForSave(header.Build);
        _live = live;
        _clubTeamCodes = teams.Where(t => t.TeamCode <= ushort.MaxValue).Select(t => (ushort)t.TeamCode).ToHashSet();
        _nameRows = new Lazy<IReadOnlyList<NameTableEntry>>(() => NameTables.Locate(_gameDb));

        var clubRecords = live.Where(r => r.Uid is not null && _clubTeamCodes.Contains(TeamCodeOf(r))).ToList();
        Candidates = [.. clubRecords.Where(r => IsPoolUid(r.Uid!.Value)).Select(Player)];
        var bucket = Candidates.GroupBy(c => c.TeamCode).MaxBy(g => g.Count())?.Key;
        var bucketTeam = teams.FirstOrDefault(t => t.TeamCode == bucket);

        // The youngest cohort of newgens aged at most MaxCohortAge that FM has already made players.
        var youth = clubRecords
            .Where(r => !IsPoolUid(r.Uid!.Value) && YouthIntakeTransplant.IsNewgenByUid(r.Uid.Value))
            .Select(r => (Record: r, Born: BioOf(r.Uid!.Value)?.DateOfBirth))
            .Where(y => y.Born is { } born && YouthIntakeTransplant.Age(born, GameDate) is <= MaxCohortAge)
            .ToList();
        var cohortYear = youth.Count == 0 ? (int?)null : youth.Max(y => y.Born!.Value.Year);
        Unsigned = [.. youth
            .Where(y => y.Born!.Value.Year == cohortYear && LiveContractReader.ContractClubId(gameDb, y.Record.Offset) is null)
            .Select(y => Player(y.Record))];
        var unsignedCode = Unsigned.GroupBy(p => p.TeamCode).MaxBy(g => g.Count())?.Key;
        UnsignedSquad = teams.FirstOrDefault(t => t.TeamCode == unsignedCode)?.DisplayName ?? "youth squad";

        var promoted = Candidates.Count == 0 && Unsigned.Count == 0 && cohortYear >= GameDate.Year - 16;
        var worldIntake = live.Count(r => r.Uid is { } uid && IsPoolUid(uid));
        var inSeason = GameDate.Month is >= 2 and <= 7;
        Eligibility = new YouthIntakeEligibility(
            CanRun: Candidates.Count > 0,
            GameDate: GameDate,
            ManagedClub: managedClub,
            BucketName: bucketTeam?.DisplayName ?? "",
            BucketTeamCode: bucket ?? 0,
            CandidateCount: Candidates.Count,
            WorldIntakePlayers: worldIntake,
            Explanation: Candidates.Count > 0
                ? $"{Candidates.Count} announced intake player(s) at {managedClub} are still in the pool and can be shaped."
                : promoted
                    ? $"This year's intake at {managedClub} has already been promoted."
                    : $"No announced intake player was found at {managedClub}.",
            DateWarning: inSeason ? "" : $"The save's date ({GameDate:d MMM yyyy}) is outside the youth-intake season, February to July.",
            IntakePromoted: promoted);
    }

    /// <summary>The save this was read from.</summary>
    public string SavePath { get; }

    /// <summary>The save's game date.</summary>
    public DateOnly GameDate { get; }

    /// <summary>Whether the intake can be shaped in this save, and why.</summary>
    public YouthIntakeEligibility Eligibility { get; }

    /// <summary>The announced intake boys in the managed club's candidate bucket.</summary>
    public IReadOnlyList<YouthIntakePlayer> Candidates { get; }

    /// <summary>This year's intake already made players but still without contracts.</summary>
    public IReadOnlyList<YouthIntakePlayer> Unsigned { get; }

    /// <summary>The name of the team holding most of <see cref="Unsigned"/>.</summary>
    public string UnsignedSquad { get; }

    /// <summary>The name-table rows the save's own game database carries.</summary>
    public IReadOnlyList<NameTableEntry> SaveNameRows => _nameRows.Value;

    /// <summary>
    /// Reads the save's people and the managed club's teams out of <paramref name="gameDb"/>, the
    /// save's decompressed <c>game_db.dat</c>, which the opened save then owns.
    /// </summary>
    public static YouthIntakeSave Open(string savePath, MappedFile gameDb, SaveHeader header, NameTables names,
        ClubTable clubs, NationTable nations, NationIndex nationIndex, IReadOnlyDictionary<uint, uint> clubByUid,
        IProgress<YouthIntakeProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(gameDb);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(nations);
        ArgumentNullException.ThrowIfNull(nationIndex);
        ArgumentNullException.ThrowIfNull(clubByUid);

        progress?.Report(new YouthIntakeProgress("Indexing the save's people…", 0.1));
        var index = PersonIndexTable.Build(gameDb);
        progress?.Report(new YouthIntakeProgress("Reading the save's players…", 0.4));
        var layout = PersonRecordLayout.ForSave(header.Build);
        var live = LiveRecordReader.Read(gameDb, index, layout).ToList();

        progress?.Report(new YouthIntakeProgress("Finding your club's squads…", 0.7));
        var squads = SaveSquadReader.Read(gameDb, header, clubs, clubByUid, index, SaveSquadReader.Scan(gameDb, live));
        var managed = squads.FirstOrDefault(s => s.ManagedClubId == header.ClubId) ?? squads.FirstOrDefault();
        var club = managed?.ManagedClubName ?? (string.IsNullOrWhiteSpace(header.Club) ? "your club" : header.Club);

        var save = new YouthIntakeSave(savePath, gameDb, header, names, nations, nationIndex, live,
            managed?.Teams ?? [], club);
        progress?.Report(new YouthIntakeProgress("Read.", 1.0));
        return save;
    }

    /// <summary>The player whose record carries this uid, the first one in file order; null when none does.</summary>
    public YouthIntakePlayer? PlayerOf(uint uid)
        => _live.FirstOrDefault(r => r.Uid == uid) is { } record ? Player(record) : null;

    /// <summary>The player carrying this uid when exactly one record does; null for none or several.</summary>
    public YouthIntakePlayer? PlayerByUid(uint uid)
    {
        var records = _live.Where(r => r.Uid == uid).Take(2).ToList();
        return records.Count == 1 ? Player(records[0]) : null;
    }

    /// <summary>The biography of the player carrying this uid, read once; null when none decodes.</summary>
    public LiveBio? BioOf(uint uid)
    {
        if (_bios.TryGetValue(uid, out var known)) return known;
        var record = _live.FirstOrDefault(r => r.Uid == uid);
        var bio = record is null ? null : LiveBioReader.Read(_gameDb, _names, record, _layout);
        _bios[uid] = bio;
        return bio;
    }

    /// <summary>This year's boys, found again by the identity captured from the pool before the announcement.</summary>
    public IntakePoolResolution Resolve(IntakePoolCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        return IntakePoolResolver.ResolveFromCapture(capture, Newgens(), _clubTeamCodes);
    }

    /// <summary>This year's boys taken to be the youngest newgen cohort in the club's teams.</summary>
    public IntakePoolResolution ResolveWithoutCapture()
        => IntakePoolResolver.ResolveByBirthYearCohort(Newgens(), _clubTeamCodes, GameDate);

    /// <summary>
    /// Adds to <paramref name="planned"/> the byte edits (offsets within <c>game_db.dat</c>) that
    /// give <paramref name="player"/> what <paramref name="spec"/> asks; fields the spec leaves
    /// null, and values the save already holds, get no edit. Returns one line per field.
    /// </summary>
    public IReadOnlyList<string> BuildPlayerEdits(YouthIntakePlayer player, YouthPlayerEditSpec spec, List<SaveByteEdit> planned)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(planned);
        var report = new List<string>();
        var o = player.Record.Offset;
        var before = planned.Count;

        void Edit(long at, byte[] bytes, string what)
        {
            if (!_gameDb.Slice(at, bytes.Length).SequenceEqual(bytes))
            {
                planned.Add(new SaveByteEdit(at, bytes, $"{player.Uid} {what}"));
                report.Add(what);
            }
        }

        static byte[] U16(int value) { var b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); return b; }
        static byte[] U32(uint value) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); return b; }

        var current = spec.CurrentAbility is { } ca ? Math.Clamp(ca, 1, 200) : player.CurrentAbility;
        var potential = spec.PotentialAbility is { } pa ? Math.Clamp(pa, 1, 200) : player.PotentialAbility;
        // A record is only read back with its potential at or above its current ability.
        potential = Math.Max(potential, current);
        if (spec.CurrentAbility is not null || potential != player.PotentialAbility)
            Edit(o + 4, U16(current), $"current ability {player.CurrentAbility} -> {current}");
        if (spec.PotentialAbility is not null || potential != player.PotentialAbility)
            Edit(o + 6, U16(potential), $"potential ability {player.PotentialAbility} -> {potential}");

        if (spec.Positions is { } positions)
        {
            var bytes = _gameDb.Slice(o + 28, LiveRecordReader.PositionCount).ToArray();
            for (var i = 0; i < bytes.Length && i < positions.Count; i++)
                if (i != LivePlayerFields.ConstantSlot && positions[i] is > 0 and <= LivePlayerFields.NaturalPosition)
                    bytes[i] = (byte)positions[i];
            Edit(o + 28, bytes, "position ratings");
        }

        if (spec.Attributes is { Count: > 0 } attributes)
        {
            var bytes = _gameDb.Slice(o + 43, LiveRecordReader.AttributeCount).ToArray();
            foreach (var (offset, name) in PersonRecord.AttributeOffsets)
            {
                // Values are shown 1-20 and stored 5-100; a shown value that did not change keeps its raw byte.
                if (!attributes.TryGetValue(name, out var shown) || shown is < 1 or > 20) continue;
                if (LiveRecordReader.ToDisplay(bytes[offset]) != shown) bytes[offset] = (byte)(shown * 5);
            }
            Edit(o + 43, bytes, "attributes");
        }

        if (spec.HeightCm is { } height and >= LivePlayerFields.MinHeightCm and <= LivePlayerFields.MaxHeightCm)
            Edit(o + LiveBioReader.HeightOffset, U16(height), $"height {height} cm");

        var bio = BioOf(player.Uid);
        var needsBio = spec.Personality is not null || spec.TraitMask is not null || spec.NameIds is not null || spec.NationDenseCode is not null;
        if (needsBio && bio is not { } b)
        {
            report.Add("no biography found, so personality, traits, name and nation are left as they are");
        }
        else if (bio is { } found)
        {
            if (spec.Personality is { Count: >= 8 } personality)
                Edit(found.BioStart + _layout.BioAdaptability,
                    [.. personality.Take(8).Select(v => (byte)Math.Clamp(v, 1, 20))], "personality");
            if (spec.TraitMask is { } mask)
            {
                if (found.TraitMaskBytes is null) report.Add("no trait mask found, so traits are left as they are");
                else
                {
                    var bytes = new byte[TraitMask.Bytes];
                    BinaryPrimitives.WriteUInt64LittleEndian(bytes, mask);
                    Edit(found.Name.NameBlockStart - TraitMask.Bytes, bytes, "traits");
                }
            }
            if (spec.NameIds is { } ids)
            {
                if (found.Name.InlineSlots > 0) report.Add("his name is stored inline, so it is left as it is");
                else
                {
                    Edit(found.Name.NameBlockStart + YouthIntakeTransplant.FirstNameIdOffset, U32(ids.First), "first name");
                    Edit(found.Name.NameBlockStart + YouthIntakeTransplant.SurnameIdOffset, U32(ids.Second), "surname");
                }
            }
            if (spec.NationDenseCode is { } nation)
                Edit(found.BioStart + _layout.BioNationCode, U32(nation), "nation");
        }

        if (planned.Count == before) report.Add("nothing differed from the save");
        return report;
    }

    /// <summary>
    /// Writes <paramref name="edits"/> into <c>game_db.dat</c> of a copy of the save at
    /// <paramref name="outputPath"/>, checks the copy's container, and reads every edit back.
    /// </summary>
    public YouthIntakeResult ApplyGameDbEdits(IReadOnlyList<SaveByteEdit> edits, string outputPath,
        IProgress<YouthIntakeProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(edits);
        progress?.Report(new YouthIntakeProgress("Writing the save…", 0.1));
        var report = SaveSectionWriter.ApplyEdits(SavePath, outputPath, SaveSectionWriter.GameDb, edits, SaveWrite.YouthIntake,
            progress is null ? null : (done, total) => progress.Report(new YouthIntakeProgress("Writing the save…", 0.1 + 0.7 * done / Math.Max(1, total))));
        var check = SaveSectionWriter.VerifyContainer(outputPath);
        if (!check.Sound)
            throw new InvalidOperationException("The written save failed its checks: " + string.Join("; ", check.Problems));

        progress?.Report(new YouthIntakeProgress("Reading the edits back…", 0.9));
        var written = outputPath + ".game_db";
        var verified = 0;
        try
        {
            SaveSectionWriter.ExtractSection(outputPath, SaveSectionWriter.GameDb, written);
            using var section = new MappedFile(written);
            foreach (var edit in edits)
                if (edit.Offset + edit.Bytes.Length <= section.Length && section.Slice(edit.Offset, edit.Bytes.Length).SequenceEqual(edit.Bytes))
                    verified++;
        }
        finally
        {
            File.Delete(written);
        }

        var log = $"{edits.Count} edit(s) written in {report.EditedFrames} rewritten frame(s), {verified} read back.";
        return new YouthIntakeResult(outputPath, new YouthIntakePlan([], [], 0, edits.Count, log),
            edits.Count, verified, report.EditedFrames, report.OutputBytes, log);
    }

    public void Dispose() => _gameDb.Dispose();

    private static bool IsPoolUid(uint uid) => uid is >= PoolUidFloor and < PoolUidCeiling;

    private ushort TeamCodeOf(LiveRecord record) => _gameDb.U16(record.Offset + 20);

    /// <summary>Every newgen in the save, with his biography, for the intake resolver.</summary>
    private IReadOnlyList<IntakePoolResolver.Person> Newgens()
    {
        var newgens = _live.Where(r => r.Uid is { } uid && YouthIntakeTransplant.IsNewgenByUid(uid)).ToList();
        var bios = new Dictionary<uint, LiveBio>();
        foreach (var record in newgens)
            if (BioOf(record.Uid!.Value) is { } bio)
                bios.TryAdd(record.Uid.Value, bio);
        return IntakePoolResolver.Describe(_gameDb, _names, newgens, bios);
    }

    private YouthIntakePlayer Player(LiveRecord record)
    {
        var uid = record.Uid ?? 0;
        var bio = BioOf(uid);
        var nationId = bio is { } b ? _nationIndex.LiveNationId(b.NationCode) : 0;
        var positions = YouthIntakeTransplant.PositionMap(record);
        var best = positions.Values.DefaultIfEmpty(0).Max();
        return new YouthIntakePlayer(
            record,
            bio is { } named ? _names.DisplayName(named.Name) : $"Newgen {uid}",
            YouthIntakeTransplant.Age(bio?.DateOfBirth, GameDate) ?? 0,
            _nations.Name(nationId) ?? "",
            nationId,
            YouthIntakeTransplant.DisplayDetermination(record),
            bio?.Personality is { Length: > YouthIntakeTransplant.ProfessionalismPersonality } personality
                ? personality[YouthIntakeTransplant.ProfessionalismPersonality] : 0,
            TeamCodeOf(record),
            YouthIntakeTransplant.IsKeeper(record),
            best == 0 ? "" : string.Join(", ", positions.Where(p => p.Value == best).Select(p => p.Key)));
    }
}
