using System.Buffers.Binary;
using System.Text;

namespace FMDatabase.Save;

/// <summary>One member of a <see cref="SaveShortlist"/>.</summary>
/// <remarks>
/// A player member carries kind <c>02</c>, a staff member <c>06</c>. <see cref="AddedRaw"/> is the date
/// the member was <i>added</i>. The second date is the club column, the sentinel for a free player.
/// </remarks>
public sealed class SaveShortlistMember(uint personRow, uint addedRaw, byte kind = SaveShortlistMember.PlayerKind,
    uint secondDateRaw = SaveShortlistMember.NullDateRaw)
{
    /// <summary>The member-kind byte every real player member carries.</summary>
    public const byte PlayerKind = 0x02;

    /// <summary>The member-kind byte every real staff member carries, measured.</summary>
    /// <remarks>
    /// The staff shortlist's members carry <c>06</c> where the player lists carry <c>02</c>. Whether any
    /// other value exists is unknown.
    /// </remarks>
    public const byte StaffKind = 0x06;

    /// <summary>The "no date" sentinel the game writes (1900-01-01).</summary>
    public const uint NullDateRaw = 124_518_401;

    /// <summary>The member's kind byte.</summary>
    public byte Kind { get; } = kind;

    /// <summary>The person's row in <c>people</c>.</summary>
    public uint PersonRow { get; } = personRow;

    /// <summary>The date the member was added, still encoded.</summary>
    public uint AddedRaw { get; } = addedRaw;

    /// <summary>The club column's date, still encoded — the sentinel for a free player.</summary>
    public uint SecondDateRaw { get; } = secondDateRaw;

    /// <summary>The <see cref="AddedRaw"/> decoded as a date, null when it is the sentinel.</summary>
    public DateOnly? Added => SaveShortlistDocument.DecodeDate(AddedRaw);

    /// <summary>Encodes a date in the game's form — <c>(year &lt;&lt; 16) | dayOfYear</c>.</summary>
    public static uint EncodeDate(DateOnly date) => SaveShortlistDocument.EncodeDate(date);
}

/// <summary>One shortlist record in <c>scout_man</c>.</summary>
public sealed class SaveShortlist
{
    /// <summary>List type for a player shortlist.</summary>
    public const uint PlayerListType = 0;

    /// <summary>
    /// List type for the staff shortlist, measured.
    /// </summary>
    /// <remarks>
    /// The staff list carried <c>08 00 00 00</c> where the player lists carried <c>00</c>. Whether 8 is the
    /// only staff type is unknown.
    /// </remarks>
    public const uint StaffListType = 8;

    /// <summary>
    /// Only the parser and CloneEmpty build lists. The byte arrays and lists are held as given, not
    /// copied.
    /// </summary>
    internal SaveShortlist(uint listType, byte flag, uint createdRaw, string name, byte[] afterName, byte[] filter,
        byte[] opener, byte openerByte, List<SaveShortlistMember> members, List<uint> trailingUids, byte marker,
        ushort flags2, List<uint> columns, uint tail, bool hasTrailingUids = true)
    {
        // Whether the member list carries the trailing uid array. A list without it must be written back
        // without it rather than with an empty array: the two differ in four bytes.
        HasTrailingUids = hasTrailingUids;
        ListType = listType;
        Flag = flag;
        CreatedRaw = createdRaw;
        Name = name;
        AfterName = afterName;
        Filter = filter;
        Opener = opener;
        OpenerByte = openerByte;
        Members = members;
        TrailingUids = trailingUids;
        Marker = marker;
        Flags2 = flags2;
        Columns = columns;
        Tail = tail;
    }

    /// <summary>
    /// The game's own list-type value.
    /// </summary>
    public uint ListType { get; }

    /// <summary>True when this is a player list — type <c>0</c>.</summary>
    public bool IsPlayerList => ListType == PlayerListType;

    /// <summary>True when this is the staff shortlist — type 8.</summary>
    public bool IsStaffList => ListType == StaffListType;

    /// <summary>The user's list name.</summary>
    public string Name { get; set; }

    /// <summary>The byte before the creation date.</summary>
    public byte Flag { get; }

    /// <summary>An embedded date, still encoded.</summary>
    public uint CreatedRaw { get; }

    /// <summary>Three bytes after the name.</summary>
    public byte[] AfterName { get; }

    /// <summary>The filter block between the bytes after the name and the opener.</summary>
    public byte[] Filter { get; }

    /// <summary>The opener this list was read with.</summary>
    public byte[] Opener { get; }

    /// <summary>The opener's own byte, between the magic and the count.</summary>
    public byte OpenerByte { get; }

    /// <summary>The members.</summary>
    public List<SaveShortlistMember> Members { get; }

    /// <summary>The member person rows — the convenience view; <see cref="Members"/> carries the dates.</summary>
    public IReadOnlyList<uint> PersonRows => Members.Select(m => m.PersonRow).ToArray();

    /// <summary>The uint32 array after the member list, often empty.</summary>
    public List<uint> TrailingUids { get; }

    /// <summary>Whether the uint32 array serializes at all.</summary>
    public bool HasTrailingUids { get; }

    /// <summary>Unknown.</summary>
    public byte Marker { get; }

    /// <summary>
    /// The dependent-columns block's own flags, not interpreted and written back exactly.
    /// </summary>
    public ushort Flags2 { get; }

    /// <summary>The column ids stored after the member table.</summary>
    public List<uint> Columns { get; }

    /// <summary>The four bytes after <see cref="Columns"/>, before the list terminator.</summary>
    public uint Tail { get; }

    /// <summary>Whether the list holds the person.</summary>
    public bool Contains(uint personRow) => Members.Any(m => m.PersonRow == personRow);

    /// <summary>Adds a member with the given date — the editor cannot know today's date.</summary>
    public bool Add(uint personRow, DateOnly added, byte kind = SaveShortlistMember.PlayerKind)
    {
        // A person already on the list keeps the existing entry and date, and false is returned.
        if (Contains(personRow)) return false;
        // The second date is the sentinel, the value a free player's club column carries.
        Members.Add(new SaveShortlistMember(personRow, SaveShortlistDocument.EncodeDate(added), kind,
            SaveShortlistMember.NullDateRaw));
        return true;
    }

    /// <summary>Removes every member row carrying the person.</summary>
    public bool Remove(uint personRow) => Members.RemoveAll(m => m.PersonRow == personRow) > 0;

    /// <summary>
    /// The copy keeps the model's header bytes, creation date, filter and opener. It starts with no
    /// members, uids or columns, sets flags2 to 1 and tail to 0, and writes an empty uid array
    /// because hasTrailingUids takes its default.
    /// </summary>
    internal SaveShortlist CloneEmpty(string name) => new(
        ListType,
        Flag,
        CreatedRaw,
        name,
        (byte[])AfterName.Clone(),
        (byte[])Filter.Clone(),
        (byte[])Opener.Clone(),
        OpenerByte,
        [],
        [],
        Marker,
        flags2: 1,
        columns: [],
        tail: 0);
}

/// <summary>
/// The typed <c>scout_man</c> shortlist document.
/// </summary>
/// <remarks>
/// Bytes whose meaning is unknown are kept as read and written back unchanged.
/// </remarks>
public sealed class SaveShortlistDocument
{
    // Header: magic, two format words and the list count.
    private const int HeaderLength = 14;
    /// <summary>
    /// 1 + 4 + 4 + 4 + 4 + 4 + 1 bytes, matching the record laid out under the member table.
    /// </summary>
    private const int MemberLength = 22;
    private const uint NullDate = 124_518_401;
    private const ushort ListTerminator = 0x001E;
    private const byte OwnerKind = 0x06;

    // The entry's six-byte prefix.
    private static ReadOnlySpan<byte> Magic => [0x03, 0x01, 0x74, 0x61, 0x64, 0x2E]; // 03 01 "tad."

    // The player lists open rSrP, the staff list manP; the member records have the same shape either way.
    private static ReadOnlySpan<byte> PlayerOpener => "rSrP"u8;
    private static ReadOnlySpan<byte> StaffOpener => "manP"u8;

    // The first eight bytes of the filter block: frlptlif on a player list, flpntlif on the staff list.
    private static ReadOnlySpan<byte> PlayerFilterTag => "frlptlif"u8;
    private static ReadOnlySpan<byte> NonPlayerFilterTag => "flpntlif"u8;

    /// <summary>The first format word.</summary>
    public ushort Version1 { get; }

    /// <summary>The second format word.</summary>
    public ushort Version2 { get; }

    /// <summary>The row of the manager the file belongs to.</summary>
    public uint OwnerRow { get; }

    /// <summary>The shortlists in file order.</summary>
    public List<SaveShortlist> Lists { get; }

    /// <summary>The bytes after the last list.</summary>
    public byte[] Remainder { get; }

    private SaveShortlistDocument(ushort version1, ushort version2, uint ownerRow, List<SaveShortlist> lists,
        byte[] remainder)
    {
        Version1 = version1;
        Version2 = version2;
        OwnerRow = ownerRow;
        Lists = lists;
        Remainder = remainder;
    }

    /// <summary>
    /// The player shortlists.
    /// </summary>
    public IEnumerable<SaveShortlist> PlayerLists => Lists.Where(l => l.IsPlayerList);

    /// <summary>The unnamed staff-type list, null when the document holds none.</summary>
    public SaveShortlist? StaffList => Lists.FirstOrDefault(l => l.IsStaffList && l.Name.Length == 0);

    /// <summary>Parses format-3 <c>scout_man</c> bytes, decompressed.</summary>
    public static SaveShortlistDocument Parse(byte[] entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The 14-byte header plus 40 bytes guarantees that the owner row at offset 15 can be read
        // even when the count is 0.
        if (entry.Length < HeaderLength + 40 || !entry.AsSpan(0, 6).SequenceEqual(Magic))
            throw new InvalidDataException("not a scout_man entry: missing the 03 01 \"tad.\" prefix");

        ushort version1 = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(6));
        ushort version2 = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(8));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(10));
        // This is refused before any list is read, so a header that is not this layout stops here.
        if (count > 1000) throw new InvalidDataException($"scout_man claims {count} shortlists; layout not understood");

        // The owner row is read from the first list's header, whose owner kind sits at offset 14.
        // ParseList then requires every list to carry the same row.
        uint ownerRow = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(15));
        var lists = new List<SaveShortlist>();
        int position = HeaderLength;
        for (int index = 0; index < count; index++)
            lists.Add(ParseList(entry, ref position, ownerRow, index));

        // Everything after the last list is kept as Remainder, and ToBytes appends it unchanged.
        return new SaveShortlistDocument(version1, version2, ownerRow, lists, entry[position..]);
    }

    private static SaveShortlist ParseList(byte[] entry, ref int position, uint ownerRow, int index)
    {
        int p = position;
        Expect(entry, p, OwnerKind, $"list {index}: owner kind");
        if (U32(entry, p + 1) != ownerRow)
            throw new InvalidDataException($"list {index}: owner row {U32(entry, p + 1)} != {ownerRow}");

        Expect(entry, p + 5, 0x01, $"list {index}: byte after owner");
        uint listType = U32(entry, p + 6);
        for (int offset = 10; offset < 24; offset++)
            Expect(entry, p + offset, 0x00, $"list {index}: header padding");
        if (U32(entry, p + 24) != 0xFFFFFFFF)
            throw new InvalidDataException($"list {index}: expected -1 at +24");

        byte flag = entry[p + 28];
        uint createdRaw = U32(entry, p + 29);
        // The unchecked cast turns a length of 2^31 or more into a negative number, which the
        // check below rejects.
        int nameLength = unchecked((int)U32(entry, p + 33));
        if (nameLength < 0 || nameLength > 1024 || p + 37 + nameLength > entry.Length)
            throw new InvalidDataException($"list {index}: name length {nameLength} is not plausible");

        string name = Encoding.UTF8.GetString(entry, p + 37, nameLength);
        p = p + 37 + nameLength;

        byte[] afterName = entry[p..(p + 3)];
        p += 3;
        // The filter tag may be cut off at the end of the entry; a short or unknown tag falls back to the
        // list type.
        ReadOnlySpan<byte> filterTag = p + 8 <= entry.Length ? entry.AsSpan(p, 8) : [];

        // A recognised filter tag decides the opener even when it disagrees with the list type.
        // The type decides only when the tag is short or unknown.
        ReadOnlySpan<byte> opener = filterTag.SequenceEqual(NonPlayerFilterTag) ? StaffOpener
            : filterTag.SequenceEqual(PlayerFilterTag) ? PlayerOpener
            : listType == SaveShortlist.StaffListType ? StaffOpener : PlayerOpener;
        // Filter runs from here to whichever opener finally parses, so an earlier opener match
        // that failed to parse ends up inside Filter and is written back as part of it.
        int search = p;
        int next = entry.AsSpan(p).IndexOf(opener);
        while (next >= 0)
        {
            int magicAt = p + next;
            // The trailing uint32 array is either there or not; try the shape with it first.
            foreach (bool hasUids in new[] { true, false })
            {
                // Whichever shape parses first is kept along with its HasTrailingUids flag, and
                // WriteList writes the uid count word only when that flag is set, so the same
                // words are written back.
                if (!TryParseBody(entry, magicAt, hasUids, out var body)) continue;
                // The caller's position moves only on success, to the byte after the list
                // terminator.
                position = body.End;
                return new SaveShortlist(listType, flag, createdRaw, name, afterName, entry[search..magicAt],
                    opener.ToArray(), body.OpenerByte, body.Members, body.TrailingUids, body.Marker, body.Flags2,
                    body.Columns, body.Tail, hasUids);
            }

            // The opener bytes may also occur inside the list's own data. After a failed parse the
            // scan moves on to the next occurrence, and the list is rejected only when none
            // parses.
            next = NextOpener(entry, p, next, opener);
        }

        throw new InvalidDataException(
            $"list {index} ('{name}', type {listType}): could not find its member list");
    }

    // ---- Member table -----------------------------------------------------------------------------
    // magic[4] openerByte u8 count u32, then count × 22 bytes:
    //   kind u8, personRow u32, addedRaw u32, 0u32, secondRaw u32, 0xFFFFFFFF, 0u8.
    // Then, when present, u32 uidCount and uidCount × u32; seven zero bytes, the marker byte, u16 flags2,
    // u32 columnCount, that many u32 column ids, u32 tail, and the u16 0x001E that closes the list.

    private static bool TryParseBody(byte[] entry, int openerAt, bool hasTrailingUids, out ListBody body)
    {
        body = default;
        int position = openerAt + 4;
        if (position + 5 > entry.Length) return false;
        byte openerByte = entry[position];
        uint count = U32(entry, position + 1);
        position += 5;
        // Dividing instead of multiplying keeps this check free of overflow. It also bounds the
        // count so the int cast below cannot wrap. A count whose records cannot fit rejects this
        // shape.
        if (count > (entry.Length - position) / MemberLength) return false;

        var members = new List<SaveShortlistMember>((int)count);
        for (int i = 0; i < count; i++)
        {
            // The fixed fields of every member record: a zero word, the -1 word and a closing zero byte.
            if (U32(entry, position + 9) != 0u || U32(entry, position + 17) != 0xFFFFFFFF
                || entry[position + 21] != 0x00) return false;
            // Record offsets: kind at +0, person row at +1, added date at +5, zero word at +9,
            // second date at +13, -1 word at +17 and zero byte at +21.
            members.Add(new SaveShortlistMember(
                personRow: U32(entry, position + 1),
                addedRaw: U32(entry, position + 5),
                kind: entry[position],
                secondDateRaw: U32(entry, position + 13)));
            position += MemberLength;
        }

        var trailingUids = new List<uint>();
        if (hasTrailingUids)
        {
            if (position + 4 > entry.Length) return false;
            uint uidCount = U32(entry, position);
            position += 4;
            // The 20 bytes are the least the rest of the list needs: seven zeros, the marker,
            // flags2, the column count, the tail and the terminator (7 + 1 + 2 + 4 + 4 + 2).
            if (uidCount > 100_000 || position + 4 * uidCount + 20 > entry.Length) return false;
            for (int i = 0; i < uidCount; i++)
            {
                trailingUids.Add(U32(entry, position));
                position += 4;
            }
        }

        // The same 20-byte floor is checked again so that the path without the uid array is
        // covered too.
        if (position + 20 > entry.Length) return false;
        for (int i = 0; i < 7; i++)
            if (entry[position + i] != 0x00) return false;
        byte marker = entry[position + 7];
        position += 8;

        ushort flags2 = BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(position));
        position += 2;
        uint columnCount = U32(entry, position);
        position += 4;
        // Six bytes remain after the column ids: the four-byte tail and the two-byte terminator.
        if (columnCount > 10_000 || position + 4 * columnCount + 6 > entry.Length) return false;
        var columns = new List<uint>((int)columnCount);
        for (int i = 0; i < columnCount; i++)
        {
            columns.Add(U32(entry, position));
            position += 4;
        }

        // Opaque; kept as read.
        uint tail = U32(entry, position);
        position += 4;

        // The terminator is the last check. A candidate that reaches here misaligned fails, and
        // the caller tries the other shape or the next opener.
        if (BinaryPrimitives.ReadUInt16LittleEndian(entry.AsSpan(position)) != ListTerminator) return false;
        position += 2;

        body = new ListBody(
            openerByte,
            members,
            trailingUids,
            marker,
            flags2,
            columns,
            tail,
            End: position);
        return true;
    }

    /// <summary>
    /// Returns the next match as an offset from p, the same form IndexOf gives on the slice from p.
    /// Example: p = 100 and previous = 5 search from 106; a hit 3 bytes in returns 9, which is
    /// absolute offset 109.
    /// </summary>
    private static int NextOpener(byte[] entry, int p, int previous, ReadOnlySpan<byte> opener)
    {
        int search = p + previous + 1;
        int next = entry.AsSpan(search).IndexOf(opener);
        return next >= 0 ? next + (search - p) : -1;
    }

    private readonly record struct ListBody(byte OpenerByte, List<SaveShortlistMember> Members,
        List<uint> TrailingUids, byte Marker, ushort Flags2, List<uint> Columns, uint Tail, int End);

    // ---- Serialisation ----------------------------------------------------------------------------

    /// <summary>
    /// Serializes the document.
    /// </summary>
    /// <remarks>
    /// The document's own version words and owner row are written back unchanged rather than assumed.
    /// </remarks>
    public byte[] ToBytes()
    {
        var stream = new MemoryStream();
        stream.Write(Magic);
        WriteU16(stream, Version1);
        WriteU16(stream, Version2);
        // The count is taken from Lists, so it reflects created and deleted lists.
        WriteU32(stream, (uint)Lists.Count);
        foreach (var list in Lists) WriteList(stream, list);
        stream.Write(Remainder);
        return stream.ToArray();
    }

    private void WriteList(Stream output, SaveShortlist list)
    {
        // +5 is the 01 the reader asserts, and listType sits at +6.
        output.WriteByte(OwnerKind);
        WriteU32(output, OwnerRow);
        output.WriteByte(0x01);
        WriteU32(output, list.ListType);
        // Fourteen zero bytes fill the padding at +10 through +23 that ParseList asserts.
        output.Write(new byte[HeaderLength]);
        WriteU32(output, 0xFFFFFFFF);
        output.WriteByte(list.Flag);
        WriteU32(output, list.CreatedRaw);
        byte[] nameBytes = Encoding.UTF8.GetBytes(list.Name);
        // The prefix counts UTF-8 bytes, not characters: "Ré" is two characters but three bytes.
        WriteU32(output, (uint)nameBytes.Length);
        output.Write(nameBytes);
        output.Write(list.AfterName);
        output.Write(list.Filter);
        output.Write(list.Opener);
        output.WriteByte(list.OpenerByte);
        WriteU32(output, (uint)list.Members.Count);
        foreach (var member in list.Members)
        {
            output.WriteByte(member.Kind);
            WriteU32(output, member.PersonRow);
            WriteU32(output, member.AddedRaw);
            WriteU32(output, 0);
            WriteU32(output, member.SecondDateRaw);
            WriteU32(output, 0xFFFFFFFF);
            output.WriteByte(0);
        }

        // A list read without the trailing array is written without it.
        if (list.HasTrailingUids)
        {
            WriteU32(output, (uint)list.TrailingUids.Count);
            foreach (uint uid in list.TrailingUids) WriteU32(output, uid);
        }

        // Seven zero bytes, the marker, flags2 and the column ids.
        output.Write(new byte[7]);
        output.WriteByte(list.Marker);
        WriteU16(output, list.Flags2);
        WriteU32(output, (uint)list.Columns.Count);
        foreach (uint column in list.Columns) WriteU32(output, column);
        WriteU32(output, list.Tail);
        WriteU16(output, ListTerminator);
    }

    // ---- Editing ----------------------------------------------------------------------------------

    /// <summary>
    /// Adds an empty player list.
    /// </summary>
    /// <remarks>
    /// The new list borrows its opener and metadata bytes from an existing player list rather than
    /// synthesising them.
    /// </remarks>
    public SaveShortlist CreatePlayerList(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Names compare ordinally and case-sensitively, and only against player lists, so a staff
        // list with the same name does not block creation.
        if (Lists.Any(l => l.IsPlayerList && l.Name == name))
            throw new InvalidOperationException($"a shortlist named '{name}' already exists");

        // The model must be a player list: cloning the staff list would hand the new list the staff opener
        // and store it under the wrong type.
        var model = Lists.FirstOrDefault(l => l.IsPlayerList && l.Name.Length > 0)
            ?? Lists.FirstOrDefault(l => l.IsPlayerList)
            ?? throw new InvalidDataException("no player shortlist to model the new one on");

        var created = model.CloneEmpty(name);
        // Named lists stay ahead of unnamed ones. The new list goes before the first unnamed list
        // of any type, or at the end when every list has a name.
        int insertAt = Lists.FindIndex(l => l.Name.Length == 0);
        Lists.Insert(insertAt < 0 ? Lists.Count : insertAt, created);
        return created;
    }

    /// <summary>Removes a player list by name, returning whether one was removed.</summary>
    public bool DeletePlayerList(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Only type-0 lists match, so the staff list is never removed here. Every player list with
        // the name is removed.
        return Lists.RemoveAll(l => l.IsPlayerList && l.Name == name) > 0;
    }

    // ---- Primitives -------------------------------------------------------------------------------

    /// <summary>Decodes an embedded date; null for the 1900-01-01 sentinel or an implausible value.</summary>
    public static DateOnly? DecodeDate(uint raw)
    {
        var year = (int)(raw >> 16);
        // The day is the low nine bits, from 1 to 365 or 366, and bits 9 to 15 are ignored.
        // Example: 132,644,924 is 2024 << 16 | 60, which decodes to 2024-02-29.
        var day = (int)(raw & 0x1FF);
        // Years outside 1901 to 2200 decode to null, so the sentinel 1900 << 16 | 1 = 124,518,401
        // does too.
        if (raw == NullDate || year < 1901 || year > 2200 || day < 1
            || day > (DateTime.IsLeapYear(year) ? 366 : 365)) return null;
        return new DateOnly(year, 1, 1).AddDays(day - 1);
    }

    /// <summary>Encodes a date in the game's form — <c>(year &lt;&lt; 16) | dayOfYear</c>.</summary>
    public static uint EncodeDate(DateOnly date) => (uint)((date.Year << 16) | date.DayOfYear);

    private static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));

    private static void Expect(byte[] data, int offset, byte value, string what)
    {
        // A past-the-end offset counts as a mismatch, so a short entry raises InvalidDataException
        // instead of an index error.
        if (offset >= data.Length || data[offset] != value)
            throw new InvalidDataException($"{what}: expected 0x{value:x2} at {offset}");
    }

    private static void WriteU32(Stream output, uint value)
    {
        Span<byte> raw = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(raw, value);
        output.Write(raw);
    }

    private static void WriteU16(Stream output, ushort value)
    {
        Span<byte> raw = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(raw, value);
        output.Write(raw);
    }
}
