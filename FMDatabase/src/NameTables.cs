using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace FMDatabase;

/// <summary>
/// The ID -> name tables inside <c>common/database/clientdb/clientdb.cdb</c>.
///
/// Each name is stored as a self-describing entry - a name id, a 4-byte length, the text, and the next id, with no
/// terminator - and the ids carry no table tag. But distinct tables hold a near-sequential run each, so the file can be
/// recovered without any schema: find every self-describing entry, and deal them back out by id.
/// </summary>
public sealed class NameTables
{
    /// <summary>The null/"no name" id.</summary>
    public const uint NoId = uint.MaxValue;

    /// <summary>The longest a stored name can be: <c>&lt;= 48</c> bytes. Bounds the entry scan.</summary>
    private const int MaxNameLength = 48;

    private readonly Dictionary<uint, string>[] _tables;
    private readonly uint _commonNameMaxId;

    private NameTables(Dictionary<uint, string>[] tables)
    {
        _tables = tables;
        // Zero when there is no common-names table or it is empty, so every non-NoId id then
        // counts as above the range.
        _commonNameMaxId = tables.Length > 2 && tables[2].Count > 0 ? tables[2].Keys.Max() : 0;
    }

    /// <summary>How many ID->name tables were found in the container, in container order.</summary>
    public int TableCount => _tables.Length;

    /// <summary>How many names <paramref name="table"/> holds.</summary>
    public int Count(int table) => _tables[table].Count;

    /// <summary>The first name a block holds against <paramref name="id"/>, or null when absent.</summary>
    public string? FirstName(uint id) => Lookup(0, id);

    /// <summary>The surname a block holds against <paramref name="id"/>, or null when absent.</summary>
    public string? Surname(uint id) => Lookup(1, id);

    /// <summary>The common name a block holds against <paramref name="id"/>, or null when absent.</summary>
    public string? CommonName(uint id) => id == NoId ? null : Lookup(2, id);

    /// <summary>The common name a block points at, counting a bare forename overlay, or null when it has none.</summary>
    public string? CommonName(in NameBlock block) => KnownAs(block.CommonNameId, block.FirstNameId);

    /// <summary>
    /// The "known as" term the common-names table holds against <paramref name="commonNameId"/> - or, when the slot
    /// holds an id the table lacks and that lies above the table's highest id, a name from the other tables: the
    /// forename (<paramref name="firstNameId"/>) when the id equals it, otherwise the surname under that id.
    /// Null when the slot is <see cref="NoId"/> or an id the table lacks within its range.
    /// </summary>
    public string? KnownAs(uint commonNameId, uint firstNameId)
    {
        if (commonNameId == NoId)
            return null;

        var termed = Lookup(2, commonNameId);
        if (termed != null) return termed;

        // Ids the table lacks but within its range are treated as genuinely absent, and only ids
        // above it as pointers into the other tables.
        if (commonNameId <= _commonNameMaxId) return null;

        return commonNameId == firstNameId ? FirstName(firstNameId) : Surname(commonNameId);
    }

    /// <summary>
    /// True when this container carries all three tables and holds a base save's names under the same ids with the same
    /// text. The check is containment, not equality: the names shared with the base must agree here, bar the share
    /// <see cref="ExtendsShare"/> leaves.
    /// </summary>
    public bool Extends(NameTables baseTables)
    {
        ArgumentNullException.ThrowIfNull(baseTables);
        if (_tables.Length < 3 || baseTables._tables.Length < 3) return false;

        long shared = 0;
        long matching = 0;
        for (var i = 0; i < 3; i++)
        {
            var mine = _tables[i];
            foreach (var (id, name) in baseTables._tables[i])
            {
                shared++;
                // A base id missing here counts as a mismatch, as does differing text.
                if (mine.TryGetValue(id, out var ours) && ours == name) matching++;
            }
        }

        // With 100,000 shared names, 0.999 tolerates up to 100 mismatches. A base with no names
        // never counts as extended.
        return shared > 0 && matching >= shared * ExtendsShare;
    }

    /// <summary>The share of a base save's names that must match for <see cref="Extends"/>.</summary>
    public const double ExtendsShare = 0.999;

    private string? Lookup(int table, uint id) =>
        table < _tables.Length && _tables[table].TryGetValue(id, out var name) ? name : null;

    /// <summary>The people a name block describes, joined - "forename surname", a lone forename, or the "known as" name.</summary>
    public string DisplayName(in NameBlock block)
    {
        var commonName = CommonName(in block);
        if (!string.IsNullOrEmpty(commonName)) return commonName;

        var first = FirstName(block.FirstNameId);
        var surname = Surname(block.SurnameId);
        // Never null: with neither name present the result is the empty string.
        if (string.IsNullOrEmpty(first)) return surname ?? string.Empty;
        return string.IsNullOrEmpty(surname) ? first : $"{first} {surname}";
    }

    /// <summary>
    /// The tables in <paramref name="data"/>'s container, or null when its tables cannot be reconstructed.
    /// </summary>
    public static NameTables? TryBuild(MappedFile data)
    {
        // Only the fewer-than-three-tables failure turns into null; I/O and other errors still
        // propagate.
        try
        {
            return Build(data);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    public static NameTables Build(MappedFile clientDb) => Partition(Scan(clientDb), clientDb.Path);

    /// <summary>The empty result: three tables with no names.</summary>
    public static NameTables Empty { get; } = new([[], [], []]);

    /// <summary>
    /// Every ID->name entry in the container - file order, not grouped. Separate from <see cref="Build"/> because a
    /// layout can be identified before it yields names, and is what an unrecognised container needs surfacing.
    /// </summary>
    public static IReadOnlyList<NameTableEntry> Locate(MappedFile image)
    {
        var entries = Scan(image);
        var result = new List<NameTableEntry>(entries.Count);

        // Split where the insertion-order runs break, so the tables are listed in the order they are laid out.
        var table = 0;
        var lastId = 0u;
        var run = 0;
        var runs = new List<(int From, int To)>();
        for (var i = 0; i < entries.Count; i++)
        {
            // The i > run guard keeps a drop at a run's first entry from producing an empty run.
            // Duplicates are kept here, unlike in Partition.
            if (entries[i].Id < lastId && i > run)
            {
                runs.Add((run, i));
                run = i;
            }
            lastId = entries[i].Id;
        }
        runs.Add((run, entries.Count));

        // Runs of 1000 entries or fewer are dropped, and the kept runs are numbered 0, 1, 2 and so
        // on with no gaps.
        foreach (var (from, to) in runs.Where(r => r.To - r.From > 1000))
        {
            for (var i = from; i < to; i++)
            {
                var (offset, id, name) = entries[i];
                result.Add(new(table, id, offset, System.Text.Encoding.UTF8.GetByteCount(name), name));
            }

            table++;
        }

        return result;
    }

    /// <summary>
    /// Every self-describing ID->name entry, in file order, with its offset: <c>u32 id, u32 length (1-48), that many
    /// UTF-8 bytes, u32 id + 1</c>. The file is cut into disjoint slices handed out by Parallel.For; each task fills its
    /// own slot, and the parts are joined in order afterwards.
    /// </summary>
    private static List<(long Offset, uint Id, string Name)> Scan(MappedFile clientDb)
    {
        // Leaves 64 bytes after the last start offset, so the 60-byte entry checks and the SIMD
        // loads of chunk + 22 bytes stay inside the file.
        var limit = clientDb.Length - MaxNameLength - 16;
        // A file shorter than 65 bytes gives zero slices and so no entries. Otherwise bounds run
        // limit*i/slices; with limit 1000 and 16 slices they start at 0, 62, 125, which are
        // disjoint and cover [0, limit).
        var slices = limit <= 0 ? 0 : Math.Min(limit, Environment.ProcessorCount * 4);
        var parts = new List<(long Offset, uint Id, string Name)>[slices];

        Parallel.For(0, slices, i =>
            parts[i] = ScanSlice(clientDb, limit * i / slices, limit * (i + 1) / slices));

        var matches = new List<(long Offset, uint Id, string Name)>(Math.Max(1_000_000, parts.Sum(part => part.Count)));
        foreach (var part in parts) matches.AddRange(part);

        // The entry after a match starts at its tail and carries the next id; where the scan did not find it, read it
        // from there.
        var covered = new HashSet<long>(matches.Select(entry => entry.Offset));
        var reconstructed = new List<(long, uint, string)>();
        foreach (var (offset, id, _) in matches)
        {
            // The scan already proved the word at tail is id + 1, so only the length and text need
            // checking. This recovers entries whose own next word is not their id + 1, such as the
            // last of a run, and entries starting past limit.
            var tail = offset + 8 + clientDb.U32(offset + 4);
            if (tail + 8 > clientDb.Length || covered.Contains(tail)) continue;

            var tailLength = clientDb.U32(tail + 4);
            if (tailLength is < 1 or > MaxNameLength || tail + 8 + tailLength > clientDb.Length) continue;

            var nextName = ReadName(clientDb.Slice(tail + 8, (int)tailLength), 0, (int)tailLength);
            if (nextName != null) reconstructed.Add((tail, id + 1, nextName));
        }
        matches.AddRange(reconstructed);
        // Reconstructed entries were appended at the end, and Partition and Locate detect runs by
        // file order, so re-sort by offset.
        matches.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return matches;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static List<(long, uint, string)> ScanSlice(MappedFile file, long from, long to)
    {
        var result = new List<(long, uint, string)>();

        for (var pos = from; pos < to; pos++)
        {
            pos = NextEntryCandidate(file, pos, to);
            if (pos >= to) break;

            // verify: the length word must be 1-48, the entry must be present in full, and the next id must follow
            // the name
            var length = file.U32(pos + 4);
            if (length is < 1 or > MaxNameLength) continue;

            var id = file.U32(pos);
            // The 5,000,000 cap also keeps id + 1 from wrapping. Bytes in the file past the slice
            // end may be read, so an entry straddling a slice boundary is still verified.
            if (id == 0 || id >= 5_000_000 || pos + 8 + length + 4 > file.Length || file.U32(pos + 8 + length) != id + 1)
                continue;

            if (ReadName(file.Slice(pos + 8, (int)length), 0, (int)length) is { } name)
                result.Add((pos, id, name));
        }
        return result;
    }

    /// <summary>
    /// The first offset in [from, to) that can start an entry: the id's high byte zero, the length's low byte 1-48 and
    /// its other three bytes zero. Without SIMD every offset is a candidate, so <paramref name="from"/> is returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static long NextEntryCandidate(MappedFile file, long from, long to)
    {
        if (!Vector128.IsHardwareAccelerated) return from;

        for (var base_ = from; base_ < to;)
        {
            var chunk = (int)Math.Min(1 << 20, to - base_);
            // The extra 22 bytes cover the last load: j up to chunk - 1 plus offset 7 plus 15 more
            // lanes.
            ref var start = ref MemoryMarshal.GetReference(file.Slice(base_, chunk + 22));
            var zero = Vector128<byte>.Zero;
            for (var j = 0; j < chunk; j += Vector128<byte>.Count)
            {
                // Lane k tests offset j + k. Byte j + k + 3 is the little-endian id's high byte,
                // and j + k + 4 to j + k + 7 form the length.
                var head = Vector128.LoadUnsafe(ref start, (nuint)(j + 4));
                var candidates = Vector128.Equals(Vector128.LoadUnsafe(ref start, (nuint)(j + 3)), zero)
                    & Vector128.GreaterThanOrEqual(head, Vector128.Create((byte)1))
                    & Vector128.LessThanOrEqual(head, Vector128.Create((byte)MaxNameLength))
                    & Vector128.Equals(Vector128.LoadUnsafe(ref start, (nuint)(j + 5)), zero)
                    & Vector128.Equals(Vector128.LoadUnsafe(ref start, (nuint)(j + 6)), zero)
                    & Vector128.Equals(Vector128.LoadUnsafe(ref start, (nuint)(j + 7)), zero);

                if (candidates != zero)
                {
                    // The lowest set lane is the earliest candidate. ScanSlice steps one past any
                    // candidate it rejects and searches again.
                    var lane = BitOperations.TrailingZeroCount(candidates.ExtractMostSignificantBits());
                    // Lanes at or past chunk belong to the next chunk, which rescans them from its
                    // own start.
                    if (j + lane < chunk) return base_ + j + lane;
                }
            }

            base_ += chunk;
        }
        return to;
    }

    /// <summary>
    /// Split the self-describing entries into the tables: maximal runs of rising ids, kept only when large. A real
    /// table is thousands of entries.
    ///
    /// The tables share ids, and which one a block means is read from the block, never guessed.
    /// </summary>
    private static NameTables Partition(List<(long Offset, uint Id, string Name)> entries, string path)
    {
        var runs = new List<Dictionary<uint, string>>();
        var current = new Dictionary<uint, string>();
        var lastId = 0u;
        foreach (var (_, id, name) in entries)
        {
            // A fall back to a lower id ends the run: every table is an unbroken climb of ids.
            if (id < lastId && current.Count > 0)
            {
                runs.Add(current);
                current = [];
            }

            current.TryAdd(id, name);   // the first occurrence seats the name
            lastId = id;
        }

        if (current.Count > 0) runs.Add(current);

        // Table indexes 0, 1 and 2 are taken as first names, surnames and common names by file
        // order. Extra large runs are kept but only reached through TableCount and Count.
        var tables = runs.Where(t => t.Count > 1000).ToArray();
        if (tables.Length < 3)
            throw new InvalidDataException(
                $"Expected 3 name tables in {path}, found {tables.Length}. " +
                 "The container layout may have changed with the game version.");

        return new(tables);
    }

    /// <summary>Decode at an offset that is already known to hold a plausible length - every written name is length-prefixed and validated.</summary>
    private static string? ReadName(ReadOnlySpan<byte> data, int offset, int length)
    {
        string name;
        try
        {
            // The strict encoding throws on invalid byte sequences, and that exception derives
            // from ArgumentException.
            name = StrictUtf8.GetString(data.Slice(offset, length));
        }
        catch (ArgumentException)
        {
            // Not our data - a 32-bit word that happened to look like a length. Discard it and keep scanning.
            return null;
        }
        return NameText.IsPlausible(name) ? name : null;
    }

    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    /// <summary>
    /// No BOM, and it throws on invalid bytes instead of substituting U+FFFD.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
}

/// <summary>Tells an embedded name from the control-character soup that also carries the same id stride.</summary>
public static class NameText
{
    /// <summary>
    /// True when <paramref name="text"/> looks like a stored name: not empty, carrying at least one letter, and
    /// otherwise only combining marks, spaces, format characters and the punctuation names use.
    /// </summary>
    public static bool IsPlausible(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        var hasLetter = false;
        foreach (var c in text)
        {
            // Checks each UTF-16 char alone, so a letter outside the BMP arrives as surrogate
            // halves, falls to the default case and rejects the name.
            if (char.IsLetter(c)) { hasLetter = true; continue; }

            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
             || category is UnicodeCategory.SpaceSeparator or UnicodeCategory.Format)
                continue;

            switch (c)
            {
                case '.' or ',' or '(' or ')' or '-' or '\'' or '´' or '`' or '·' or '′' or 'ʼ' or '‘' or '’' or '"':
                    break;

                default:
                    return false;
            }
        }

        // Text made only of marks, spaces or punctuation, such as "-.", is rejected.
        return hasLetter;
    }
}
