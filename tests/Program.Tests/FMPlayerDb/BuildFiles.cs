using System.Buffers.Binary;
using System.Text;
using FMDatabase;
using FMDatabaseTests;
using ZstdSharp;

namespace FMPlayerDbTests;

/// <summary>
/// A small game database and saves for the career build: the client database holds three name
/// tables and ten thousand clubs (the least its readers accept), the people database no one, so
/// every player comes from the save. The save is <see cref="TestSave"/>'s, with a biography for
/// its first player (his name ids, birth date and personality) and a fixture section.
/// </summary>
internal static class BuildFiles
{
    public const string Version = "2700";
    public const uint FirstNameId = 7, SurnameId = 9;
    public static readonly DateOnly BirthDate = new(2004, 5, 1);

    /// <summary>Writes the game database's files under <paramref name="root"/> and returns its folder.</summary>
    public static string GameDatabase(string root)
    {
        var folder = Path.Combine(root, "db", Version);
        Directory.CreateDirectory(folder);
        using var compressor = new Compressor(3);
        foreach (var (name, body) in new[] { ("people_db.dat", new byte[4096]), ("client_db.dat", Client()), ("lang_db.dat", new byte[64]) })
            File.WriteAllBytes(Path.Combine(folder, name), [.. new byte[16], .. compressor.Wrap(body).ToArray()]);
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

        return TestSave.Write(path, [.. sections, ("fix_man", [3, 1, .. "tad."u8, .. new byte[64]])]);
    }

    /// <summary>Three name tables (id, length, name; ids climbing from 1), then the club records
    /// (name, short name, three bytes, ordinal, id twice, a 27-byte tail), the save's two clubs first.</summary>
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
        m.Write(new byte[256]);
        return m.ToArray();
    }

    private static void U32(Stream s, uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }
}
