using System.Buffers.Binary;
using System.Text;
using FMDatabase;
using FMDatabaseTests;
using ZstdSharp;

namespace FMPlayerDbTests;

/// <summary>
/// A small game database and saves for the career build: the client database holds three name
/// tables, ten thousand clubs (the least its readers accept) and the league and the cup the clubs
/// play, the server database the league's reputation, the season history Club A's and Club B's
/// division, the people database no one, so every player comes from the save. The save is
/// <see cref="TestSave"/>'s, with a biography for its first player (his name ids, birth date and
/// personality), Club A's league fixtures and the league's section, the manager's trophy cabinet
/// (the league, won on <see cref="WonOn"/>), and a section naming each team's club (a team list
/// and its club record), one coach and one statistics run.
/// Its first player is on loan at Club A from Club B, and its third plays for Club A too, so the
/// managed club's first team holds three players.
/// </summary>
internal static class BuildFiles
{
    public const string Version = "2700";
    public const uint FirstNameId = 7, SurnameId = 9;
    public static readonly DateOnly BirthDate = new(2004, 5, 1);
    public const uint League = 4001, Cup = 4002, LeagueStage = 70;
    public const string LeagueName = "Test League", CupName = "Test Cup";
    public const int LeagueReputation = 6500;
    public static readonly DateOnly WonOn = new(2026, 3, 7);

    /// <summary>Club A's league fixtures, not yet played: home, away, day and matchday.</summary>
    public static readonly (uint Home, uint Away, DateOnly Date, byte Matchday)[] Fixtures =
    [
        (TestSave.TeamA, TestSave.TeamB, new(2026, 3, 21), 28),
        (TestSave.TeamB, TestSave.TeamA, new(2026, 4, 4), 30),
    ];

    /// <summary>Writes the game database's files under <paramref name="root"/> and returns its folder.</summary>
    public static string GameDatabase(string root)
    {
        var folder = Path.Combine(root, "db", Version);
        Directory.CreateDirectory(folder);
        using var compressor = new Compressor(3);
        // The server database: the league's reputation, then its ordinal and id twice.
        byte[] server = [.. new byte[8], .. BitConverter.GetBytes((ushort)LeagueReputation), .. Le(0), .. Le(League), .. Le(League), .. new byte[8]];
        foreach (var (name, body) in new[] { ("people_db.dat", new byte[4096]), ("client_db.dat", Client()), ("lang_db.dat", new byte[64]), ("server_db.dat", server) })
            File.WriteAllBytes(Path.Combine(folder, name), [.. new byte[16], .. compressor.Wrap(body).ToArray()]);
        // The season history: its header, then a row each (a player, the club, the league, the
        // season's starting year and the appearances).
        File.WriteAllBytes(Path.Combine(folder, "pl_hist_dt.dat"), [3, 1, .. "tmc."u8, 0, 0,
            .. Le(TestSave.Players[0].Uid), .. Le(TestSave.ClubA), .. Le(League), .. Le(2025 | 20 << 16),
            .. Le(TestSave.Players[2].Uid), .. Le(TestSave.ClubB), .. Le(League), .. Le(2025 | 20 << 16)]);
        return folder;
    }

    /// <summary>The name a table gives an id: letters only, as the name readers accept.</summary>
    public static string Word(int table, uint id) => (table, id) switch
    {
        (0, FirstNameId) => "Ann",
        (1, SurnameId) => "Striker",
        _ => "ABC"[table] + string.Concat(Enumerable.Range(0, 3).Select(i => (char)('a' + id / (uint)Math.Pow(26, 2 - i) % 26))),
    };

    /// <summary>Writes the save, dated <paramref name="gameDate"/>, to <paramref name="path"/>.</summary>
    public static string Save(string path, DateOnly gameDate)
    {
        var sections = TestSave.Sections();
        var meta = sections.Single(s => s.Name == "meta").Payload;
        BinaryPrimitives.WriteUInt16LittleEndian(meta.AsSpan(meta.Length - 4), (ushort)gameDate.DayOfYear);
        BinaryPrimitives.WriteUInt16LittleEndian(meta.AsSpan(meta.Length - 2), (ushort)gameDate.Year);

        // The biography: the name block (first name, surname and known-as ids, each with a zero
        // after it, then the full name), the birth date, and the personality from byte 22.
        var gameDb = sections.Single(s => s.Name == "game_db").Payload;
        var at = TestSave.RecordOffset(0) + 200;
        var full = Encoding.UTF8.GetBytes(Word(0, FirstNameId) + " " + Word(1, SurnameId));
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(at), FirstNameId);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(at + 5), SurnameId);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(at + 10), uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(at + 15), (uint)full.Length);
        full.CopyTo(gameDb, at + 19);
        var bio = at + 19 + full.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(bio), FmDate.Encode(BirthDate));
        gameDb.AsSpan(bio + 22, 8).Fill(12);

        // The loanee's registration entries (row, team, 0): Club B's team, then Club A's, where he plays.
        var first = TestSave.RecordOffset(0);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(first + 140), TestSave.Players[0].RecIndex + 1);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(first + 144), TestSave.TeamB);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(first + 152), TestSave.Players[0].RecIndex + 1);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(first + 156), TestSave.TeamA);
        BinaryPrimitives.WriteUInt32LittleEndian(gameDb.AsSpan(TestSave.RecordOffset(2) + 20), TestSave.TeamA);

        // The manager's trophy cabinet, after the humans section's manager row: his name, the count
        // of wins (one), and the win: the competition, the club, the day, its group and its index.
        var humans = sections.FindIndex(s => s.Name == "humans");
        sections[humans] = ("humans", [.. sections[humans].Payload, .. Le((uint)TestSave.Manager.Length), .. Encoding.UTF8.GetBytes(TestSave.Manager),
            .. Le(1), .. Le(League), .. Le(TestSave.ClubA), .. Le(FmDate.Encode(WonOn)), .. new byte[4]]);

        return TestSave.Write(path, [.. sections, ("fix_man", FixMan()), ("comp_" + League, LeagueSection()), ("club_data", ClubData())]);
    }

    /// <summary>
    /// The fixtures, 48 bytes apart, each as the game's fm27 entry: its tag, the stage, the round (255
    /// in a league), the matchday, the second-leg flag, the season and a zero, then the home team and
    /// its score, the away team and its score (255 until played) and the day.
    /// </summary>
    private static byte[] FixMan()
    {
        byte[] d = [3, 1, .. "tad."u8, .. new byte[16 + 48 * Fixtures.Length + 64]];
        for (var k = 0; k < Fixtures.Length; k++)
        {
            var (home, away, date, matchday) = Fixtures[k];
            var q = 28 + 48 * k;
            d[q - 12] = 31;
            Le(LeagueStage).CopyTo(d, q - 11);
            (d[q - 7], d[q - 6]) = (255, matchday);
            Le(2025).AsSpan(0, 2).CopyTo(d.AsSpan(q - 4));
            Le(home).CopyTo(d, q);
            Le(away).CopyTo(d, q + 7);
            (d[q + 4], d[q + 11]) = (255, 255);
            Le(FmDate.Encode(date)).CopyTo(d, q + 13);
        }
        return d;
    }

    /// <summary>
    /// The league's section: its table of eight teams, no game played (each row the team and its
    /// place, then from 23 bytes on five empty stat entries, a 1, one slot and its two empty
    /// entries), and a tie row (the day, the stage) for each fixture.
    /// </summary>
    private static byte[] LeagueSection()
    {
        uint[] teams = [TestSave.TeamA, TestSave.TeamB, 503, 504, 505, 506, 507, 508];
        byte[] d = [3, 1, .. "tad."u8, .. new byte[10 + 144 * teams.Length + 8 * Fixtures.Length + 32]];
        for (var k = 0; k < teams.Length; k++)
        {
            var row = 16 + 144 * k;
            Le(teams[k]).CopyTo(d, row);
            d[row + 4] = (byte)k;
            var h = row + 23;
            foreach (var entry in new[] { 0, 17, 34, 51, 68, 87, 104 })
                d.AsSpan(h + entry, 4).Fill(0xFF);
            (d[h + 84], d[h + 85]) = (1, 1);
        }
        for (var k = 0; k < Fixtures.Length; k++)
            Le(FmDate.Encode(Fixtures[k].Date)).Concat(Le(LeagueStage)).ToArray().CopyTo(d, 16 + 144 * teams.Length + 8 * k);
        return d;
    }

    private static byte[] Le(uint v) => BitConverter.GetBytes(v);

    public const uint CoachId = 3_000_123;
    public const int CoachWage = 2_500, Minutes = 900, Goals = 5, StrikerSlot = 12;

    /// <summary>
    /// Each team's list (00 FF 00, one code) with its club record (ordinal, club id twice); a
    /// coach's staff row (its code, then stamp and code, a 1, no attachments, the record) and his
    /// contract with Club A's first team; then a statistics run of the first player (a header of his
    /// row and team, two lines of the game's fm27 form, 155 bytes apart, and the positions he played).
    /// </summary>
    private static byte[] ClubData()
    {
        byte[] d = [3, 1, .. "tad."u8, .. new byte[4090]];
        void Put(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at), v);
        foreach (var (at, team, club, ordinal) in new[] { (16, TestSave.TeamA, TestSave.ClubA, 0u), (48, TestSave.TeamB, TestSave.ClubB, 1u) })
        {
            d[at + 1] = 0xFF;
            d[at + 3] = 1;
            Put(at + 4, team);
            Put(at + 8, ordinal);
            Put(at + 12, club);
            Put(at + 16, club);
        }

        const int row = 200, record = row + 11;
        Put(row - 4, CoachId);
        Put(row, CoachId);
        Put(row + 4, CoachId);
        d[row + 8] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(record + 6), 120);   // CA
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(record + 8), 150);   // PA
        d[record + 19] = 12;
        d[record + 20 + 11 + 23] = 75;                                          // attacking coaching, in fifths
        byte[] anchor = [3, 4, 0, 0, 0, 0, 0, 0, 0, 108, 7, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255, 255, 255, 255, 255];
        const int contract = record + 100, terms = contract + 44;
        anchor.CopyTo(d, contract);
        Put(terms + 24, CoachId + 1);
        Put(terms + 28, TestSave.TeamA);
        Put(terms + 36, CoachWage);
        d[terms + 40] = 2;                                                      // coach

        const int line = 1200;
        d[line - 18] = 1;
        Put(line - 17, TestSave.Players[0].RecIndex + 1);
        Put(line - 13, TestSave.TeamA);
        foreach (var at in new[] { line, line + 155 })
        {
            d[at] = 1;
            d[at + 1] = 7;
        }
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(line + 4), Minutes);
        d[line + 9] = Goals;
        // After the run, its positions list (one entry: a 2, two bytes, the slot, games and goals),
        // sixteen empty result slots, and the header's tag, row and team again.
        const int positions = line + 2 * 155;
        Put(positions, 1);
        d[positions + 4] = 2;
        d[positions + 7] = StrikerSlot;
        d[positions + 8] = 10;
        d[positions + 9] = Goals;
        d[positions + 12] = 16;
        d[positions + 61] = 1;
        Put(positions + 62, TestSave.Players[0].RecIndex + 1);
        Put(positions + 66, TestSave.TeamA);
        return d;
    }

    /// <summary>Three name tables (id, length, name; ids climbing from 1), then the club records
    /// (name, short name, three bytes, ordinal, id twice, a 27-byte tail), the save's two clubs first,
    /// then the competitions.</summary>
    private static byte[] Client()
    {
        using var m = new MemoryStream();
        for (var table = 0; table < 3; table++)
        {
            m.Write(new byte[64]);
            for (uint id = 1; id <= 1100; id++)
            {
                var name = Encoding.UTF8.GetBytes(Word(table, id));
                U32(m, id);
                U32(m, (uint)name.Length);
                m.Write(name);
            }
        }
        m.Write(new byte[64]);

        var tail = new byte[27];
        tail.AsSpan(13, 8).Fill(0xFF); // no nation, no city
        m.Write(tail);
        for (uint k = 0; k < 10_050; k++)
        {
            var (id, name) = k switch { 0 => (TestSave.ClubA, "Club A"), 1 => (TestSave.ClubB, "Club B"), _ => (20_000 + k, "Club " + Word(0, k)) };
            foreach (var text in new[] { name, name[5..] })
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                U32(m, (uint)bytes.Length);
                m.Write(bytes);
            }
            m.Write(new byte[3]);
            U32(m, k);
            U32(m, id);
            U32(m, id);
            m.Write(tail);
        }

        // The competitions after them: each its own block (the nation reference at 13, none, and
        // the tier at 17), name, short name and code, then its ordinal and id twice.
        foreach (var (k, id, name, shortName, code, tier) in new[] { (0u, League, LeagueName, "League", "TL", (byte)1), (1u, Cup, CupName, "Cup", "TC", (byte)0) })
        {
            var block = new byte[27];
            block.AsSpan(13, 4).Fill(0xFF);
            block[17] = tier;
            m.Write(block);
            foreach (var text in new[] { name, shortName, code })
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                U32(m, (uint)bytes.Length);
                m.Write(bytes);
            }
            U32(m, k);
            U32(m, id);
            U32(m, id);
        }
        m.Write(new byte[256]);
        return m.ToArray();
    }

    private static void U32(Stream s, uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }
}
