using System.Buffers.Binary;
using System.Text;
using ZstdSharp;

namespace FMDatabaseTests;

/// <summary>
/// Builds small saves in the container shape FMDatabase reads (../shared/SAVE-FORMAT.md): a 26-byte
/// prefix, one zstd frame per section, the 9-byte block and the directory as the last frame.
/// The game database holds four players in two clubs' teams, the human manager's row and the
/// teams' squad lists; the shortlist section holds one player list.
/// </summary>
internal static class TestSave
{
    public const string Build = "27.1.0";
    public const string Manager = "Test Manager";
    public const uint ClubA = 9001, ClubB = 9002;
    public const uint TeamA = 501, TeamB = 502;
    public const uint ManagerRowIndex = 7;
    public static readonly DateOnly GameDate = new(2026, 3, 14);

    /// <summary>The players: uid, 0-based record index, team key, current and potential ability.</summary>
    public static readonly (uint Uid, uint RecIndex, uint Team, int Ca, int Pa)[] Players =
    [
        (100_000, 10, TeamA, 120, 150),
        (100_001, 11, TeamA, 95, 140),
        (100_002, 12, TeamB, 130, 160),
        (100_003, 13, TeamB, 80, 170),
    ];

    public static readonly string OriginalListName = "QzXvKpWmTrYbNcLdHgFsJeUiOaZyXwVuTsRqPoNmLkJiHgFeDcBaQwErTyUiOpAs";

    private static ReadOnlySpan<byte> Block => [0x02, 0x01, 0x66, 0x6D, 0x66, 0x2E, 0x08, 0x00, 0x00];

    /// <summary>The sections, in body order.</summary>
    public static List<(string Name, byte[] Payload)> Sections() =>
    [
        ("ver", Tagged("rev.", new byte[16])),
        ("info", Tagged("ofni", new byte[24])),
        ("meta", Metadata()),
        ("humans", Humans()),
        ("game_db", GameDb()),
        ("scout_man", ScoutMan()),
    ];

    /// <summary>Writes a save of <paramref name="sections"/> to <paramref name="path"/>;
    /// <paramref name="shiftOffsetOf"/> records that section one byte off where it lies.</summary>
    public static string Write(string path, IReadOnlyList<(string Name, byte[] Payload)>? sections = null, string? shiftOffsetOf = null)
    {
        sections ??= Sections();
        using var compressor = new Compressor(3);
        using var body = new MemoryStream();
        var entries = new List<(string Name, long Offset, long Compressed, long Plain)>();
        foreach (var (name, payload) in sections)
        {
            var frame = compressor.Wrap(payload).ToArray();
            entries.Add((name, body.Position + (name == shiftOffsetOf ? 1 : 0), frame.Length, payload.Length));
            body.Write(frame);
        }

        var blockAt = 26 + body.Position;
        body.Write(Block);

        using var directory = new MemoryStream();
        Str(directory, "save");
        U32(directory, (uint)entries.Count);
        foreach (var e in entries)
        {
            Str(directory, e.Name);
            Str(directory, ".dat");
            U64(directory, (ulong)e.Offset);
            U64(directory, (ulong)e.Compressed);
            U64(directory, (ulong)e.Plain);
            U64(directory, 0);
            U64(directory, 0);
        }
        U32(directory, 0);
        body.Write(compressor.Wrap(directory.ToArray()));

        var prefix = new byte[26];
        Block.CopyTo(prefix);
        BinaryPrimitives.WriteUInt64LittleEndian(prefix.AsSpan(9), (ulong)(blockAt - 9));
        BinaryPrimitives.WriteUInt64LittleEndian(prefix.AsSpan(17), 0x11);
        prefix[25] = 0x03;

        using var file = File.Create(path);
        file.Write(prefix);
        body.Position = 0;
        body.CopyTo(file);
        return path;
    }

    private static byte[] Metadata()
    {
        using var m = new MemoryStream();
        m.Write(Tagged("atem", new byte[2]));
        Str(m, "");
        Str(m, Build);
        U32(m, 0);           // divisions
        m.WriteByte(0);
        U32(m, 424242);      // career id
        U16(m, 1);           // data version
        m.WriteByte(1);      // humans
        Str(m, Manager);
        Str(m, "Club A");
        U32(m, ClubA);
        U16(m, (ushort)GameDate.DayOfYear);
        U16(m, (ushort)GameDate.Year);
        return m.ToArray();
    }

    private static byte[] Humans()
    {
        var humans = Tagged("tad.", new byte[18]);
        BinaryPrimitives.WriteUInt32LittleEndian(humans.AsSpan(10), ManagerRowIndex + 1);
        return humans;
    }

    /// <summary>The live record of player <paramref name="k"/> starts 20 bytes into its 400-byte block.</summary>
    public static int RecordOffset(int k) => 64 + 400 * k + 20;

    private static byte[] GameDb()
    {
        var db = new byte[64 + 400 * Players.Length + 400];
        Tagged("tad.", []).CopyTo(db, 0);
        for (var k = 0; k < Players.Length; k++)
        {
            var (uid, recIndex, team, ca, pa) = Players[k];
            var o = RecordOffset(k);
            var row = recIndex + 1;
            Put(db, o - 15, recIndex);
            Put(db, o - 11, uid - 1);
            Put(db, o - 7, uid - 1);
            db[o - 3] = 0x02;
            Put16(db, o - 2, 3000);
            Put16(db, o, 2500);
            Put16(db, o + 2, 2000);
            Put16(db, o + 4, ca);
            Put16(db, o + 6, pa);
            Put(db, o + 20, team);
            // GK, the constant slot, then thirteen outfield ratings.
            byte[] positions = [1, 1, 20, 15, 10, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5];
            positions.CopyTo(db, o + 28);
            for (var a = 0; a < 54; a++) db[o + 43 + a] = (byte)(40 + a % 10 * 5);
            Put(db, o + 102, (uint)(2020 << 16 | 100));
            db[o + 125] = (byte)(175 + k);
            db[o + 127] = 3;
            // A registration entry (row, team, 0) and the person's index row (04, row, uid, uid).
            Put(db, o + 140, row);
            Put(db, o + 144, team);
            Put(db, o + 180, 4);
            Put(db, o + 184, row);
            Put(db, o + 188, uid);
            Put(db, o + 192, uid);
        }

        // The human manager's row: index, uid twice, the row tag, and the flag byte at +19.
        var m = 64 + 400 * Players.Length + 16;
        Put(db, m, ManagerRowIndex);
        Put(db, m + 4, 5_000_000);
        Put(db, m + 8, 5_000_000);
        db[m + 12] = 0x09;
        db[m + 13] = 0x01;

        // Each team's squad list and team record.
        WriteTeam(db, m + 60, TeamA, ClubA, [Players[0].RecIndex + 1, Players[1].RecIndex + 1]);
        WriteTeam(db, m + 200, TeamB, ClubB, [Players[2].RecIndex + 1, Players[3].RecIndex + 1]);
        return db;
    }

    /// <summary>A marked squad list (count and rows), captain and vice-captain, the entry and the
    /// identity: twelve zero bytes, the team key and the club.</summary>
    private static void WriteTeam(byte[] db, int at, uint team, uint club, uint[] rows)
    {
        Put(db, at, uint.MaxValue);
        var count = at + 4;
        Put16(db, count, rows.Length);
        for (var i = 0; i < rows.Length; i++) Put(db, count + 2 + 4 * i, rows[i]);
        var entry = count + 10 + 4 * rows.Length;
        Put(db, entry + 4, uint.MaxValue);
        db[entry + 8] = 0xFF;
        var identity = entry + 14;
        Put(db, identity + 16, team);
        Put(db, identity + 20, club);
    }

    private static byte[] ScoutMan()
    {
        using var s = new MemoryStream();
        s.Write(Tagged("tad.", []));
        U16(s, 3);
        U16(s, 0);
        U32(s, 1);                          // one list
        s.WriteByte(0x06);                  // owner kind
        U32(s, ManagerRowIndex);
        s.WriteByte(0x01);
        U32(s, 0);                          // player list
        s.Write(new byte[14]);
        U32(s, uint.MaxValue);
        s.WriteByte(0);                     // flag
        U32(s, (uint)(2026 << 16 | 60));    // created
        var name = Encoding.UTF8.GetBytes(OriginalListName);
        U32(s, (uint)name.Length);
        s.Write(name);
        s.Write(new byte[3]);
        s.Write("frlptlif"u8);
        s.Write("rSrP"u8);
        s.WriteByte(1);
        U32(s, 0);                          // members
        U32(s, 0);                          // trailing uids
        s.Write(new byte[7]);
        s.WriteByte(1);                     // marker
        U16(s, 0);                          // flags2
        U32(s, 0);                          // columns
        U32(s, 0);                          // tail
        U16(s, 0x001E);
        s.Write(new byte[16]);
        return s.ToArray();
    }

    /// <summary>03 01, the reversed four-character tag, then the body.</summary>
    private static byte[] Tagged(string tag, byte[] body)
    {
        var bytes = new byte[6 + body.Length];
        bytes[0] = 3;
        bytes[1] = 1;
        Encoding.ASCII.GetBytes(tag).CopyTo(bytes, 2);
        body.CopyTo(bytes, 6);
        return bytes;
    }

    private static void Put(byte[] b, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(at), v);
    private static void Put16(byte[] b, int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), (ushort)v);
    private static void U16(Stream s, ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); s.Write(b); }
    private static void U32(Stream s, uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }
    private static void U64(Stream s, ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); s.Write(b); }
    private static void Str(Stream s, string v) { var b = Encoding.UTF8.GetBytes(v); U32(s, (uint)b.Length); s.Write(b); }
}

/// <summary>A scratch folder per test, removed afterwards.</summary>
internal sealed class Scratch : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("fmdb-test-").FullName;

    public string this[string name] => Path.Combine(Folder, name);

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
