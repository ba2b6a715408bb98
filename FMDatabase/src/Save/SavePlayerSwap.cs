using System.Buffers.Binary;
using IxreVia.Contracts.Import;
using FMPlugin.Contracts;

namespace FMDatabase.Save;

/// <summary>Swaps two persons across clubs in a saved game.
/// <para>
/// A swap writes, per person: his live record's team key, his registration
/// entries, his status entries, his join date, his 'available for', and the
/// two squad lists — each team's list where the other's person was — together
/// with the captain and vice-captain fields when he holds one of them.
/// </para>
/// <para>
/// A player found in more than one squad list, as one on loan is, is not swapped.
/// </para></summary>
public static partial class SavePlayerSwap
{
    /// <summary>The tactics section.</summary>
    public const string Tactics = "tactics_man.dat";

    /// <summary>The edit-session section.</summary>
    public const string EditSession = "edit_session_man.dat";

    /// <summary>The sections beside game_db.dat whose player rows the swap carries too.</summary>
    public static IReadOnlyList<string> TacticSections { get; } = ["tactics_man.dat", "edit_session_man.dat"];

    /// <summary>The tag byte in front of a player row in a tactics section.</summary>
    public const byte TacticRowTag = 2;

    /// <summary>Where a live record holds its team key.</summary>
    public const int TeamKeyOffset = 20;

    /// <summary>Where a live record holds its join date.</summary>
    public const int JoinDateOffset = 102;

    /// <summary>How far after his live record a person row is looked for.</summary>
    public const int MaxBlob = 16384;

    /// <summary>The distance from a team record's identity back to its own entry.</summary>
    public const int TailLength = 14;

    /// <summary>The longest squad list that is looked for.</summary>
    public const int MaxListLength = 200;

    /// <summary>Whether the save can take a structural write.</summary>
    public static bool CanWrite(string savePath) => SaveWriteGuard.CanWrite(savePath, SaveWrite.PlayerSwap);

    /// <summary>Every team record in game_db.dat: twelve zero bytes, a team key and a
    /// club, with a squad list readable in front of it.</summary>
    public static List<SaveTeamRecord> FindTeamRecords(MappedFile gameDb)
    {
        ArgumentNullException.ThrowIfNull(gameDb);
        var found = new List<SaveTeamRecord>();
        foreach (var w in gameDb.Windows(64))
        {
            var bytes = w.Bytes.Span;
            // At least four bytes before, for a list's own front end.
            for (var j = 4; j + 4 + 8 * 3 <= bytes.Length && j < w.ScanLength; j++)
            {
                if (bytes[j] != 0
                    || BinaryPrimitives.ReadUInt32LittleEndian(bytes[j..]) != 0
                    || BinaryPrimitives.ReadUInt64LittleEndian(bytes[(j + 4)..]) != 0)
                    continue;
                var team = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(j + 12)..]);
                var club = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(j + 16)..]);
                if (team == 0 || team == uint.MaxValue || club == 0 || club == uint.MaxValue) continue;
                if (ListBefore(gameDb, w.Start + j - 4, team, club) is { } record)
                {
                    found.Add(record);
                    // One hit per fragment, so the one-byte slide does not read
                    // the run again as a second, overlapping one.
                    j += 23;
                }
            }
        }
        return found;
    }

    /// <summary>The squad list in front of a team record, or null: a two-byte count
    /// followed by that many row numbers. A list with four 0xFF bytes in front of it
    /// is preferred over one without.</summary>
    static SaveTeamRecord? ListBefore(MappedFile f, long identity, uint key, uint club)
    {
        // The entry sits 14 bytes before the identity. It needs a 0xFFFFFFFF word at +4 and a 0xFF
        // byte at +8, and must lie at least 16 bytes into the file.
        var entry = identity - TailLength;
        if (entry < 16 || f.U32(entry + 4) != uint.MaxValue || f[entry + 8] != 0xFF) return null;
        (long At, uint[] Rows)? probable = null, last = null;
        for (int n = 0; n <= MaxListLength; n++)
        {
            // A list of n rows is placed so that it ends eight bytes before the entry. For n = 3
            // the count is at entry − 22 and the rows fill entry − 20 up to entry − 9.
            var count = entry - 8 - 4 * n - 2;
            // Stops before the marker word at count − 4 could fall before the file's fourth byte.
            if (count < 4) break;
            if (f.U16(count) != n) continue;
            var rows = new uint[n];
            var coded = true;
            for (int i = 0; i < n && coded; i++)
                coded = (rows[i] = f.U32(count + 2 + 4 * i)) is > 0 and < 4_000_000;
            if (!coded) continue;
            last = (count, rows);
            // A list with a marker in front of it wins over an unmarked one.
            if (f.U32(count - 4) == uint.MaxValue) probable = (count, rows);
        }
        // n rises through the loop, so each of these keeps the longest list that fits. n = 0 fits
        // whenever the count word reads zero.
        if ((probable ?? last) is not { } r) return null;
        return new SaveTeamRecord(key, club, r.At, entry, identity, r.Rows);
    }

    /// <summary>Of the candidates under a key, the one whose squad list holds every
    /// person in a roster; a key with no such candidate, or more than one, is left out.</summary>
    public static Dictionary<uint, SaveTeamRecord> SelectTeams(
        IEnumerable<SaveTeamRecord> candidates, IReadOnlyDictionary<uint, HashSet<uint>> members)
    {
        var byKey = new Dictionary<uint, SaveTeamRecord>();
        foreach (var group in candidates.GroupBy(t => t.Key))
            if (members.TryGetValue(group.Key, out var rows)
                && group.Where(t => rows.IsSubsetOf(t.Rows)).ToList() is [var unique])
                byKey[group.Key] = unique;
        return byKey;
    }

    /// <summary>Each team key's people, by the team key in their live records.</summary>
    public static Dictionary<uint, HashSet<uint>> TeamMembers(MappedFile gameDb, IEnumerable<LiveRecord> records)
    {
        var byKey = new Dictionary<uint, HashSet<uint>>();
        foreach (var r in records)
        {
            var key = gameDb.U32(r.Offset + TeamKeyOffset);
            if (!byKey.TryGetValue(key, out var rows)) byKey[key] = rows = [];
            // Row numbers are one-based: record index 0 is row 1.
            rows.Add(r.RecIndex + 1);
        }

        return byKey;
    }

    /// <summary>The edits that swap each pair's two persons, and a line on what each does.</summary>
    public static PlayerSwapPlan Plan(MappedFile gameDb, IReadOnlyList<PlayerSwapPair> pairs, PersonRecordLayout layout,
        DateOnly gameDate, IReadOnlyDictionary<string, byte[]>? sections = null)
    {
        ArgumentNullException.ThrowIfNull(gameDb);
        ArgumentNullException.ThrowIfNull(pairs);
        if (pairs.Count == 0) throw new InvalidOperationException("No pairs to swap.");

        // A person named twice would be swapped twice, which is a move that puts him back.
        var uids = pairs.SelectMany(p => new[] { p.UidA, p.UidB }).ToList();
        // This also catches a pair naming the same uid on both sides.
        if (uids.Distinct().Count() != uids.Count)
            throw new InvalidOperationException("A player is named in more than one pair, or swapped with himself.");

        var index = PersonIndexTable.Build(gameDb);
        var wanted = uids.ToHashSet();
        var records = LiveRecordReader.Read(gameDb, index, layout).ToList();
        var byUid = records.Where(r => r.Uid is { } id && wanted.Contains(id))
            .GroupBy(r => r.Uid!.Value).ToDictionary(g => g.Key, g => g.ToList());

        var teamByKey = SelectTeams(FindTeamRecords(gameDb), TeamMembers(gameDb, records));

        // How many squad lists name each row.
        var listsByRow = new Dictionary<uint, int>();
        foreach (var td in teamByKey.Values)
            foreach (var row in td.Rows.Distinct()) listsByRow[row] = listsByRow.GetValueOrDefault(row) + 1;

        var edits = new Dictionary<long, (byte[], string)>();
        var pending = new List<string>();
        var resolved = new List<(PlayerSwapSide, PlayerSwapSide)>();
        // Maps each swapped row to its partner's, in both directions, for the tactics sections.
        var plus = new Dictionary<uint, uint>();
        foreach (var pair in pairs)
        {
            var a = Side(gameDb, index, byUid, teamByKey, listsByRow, pair.UidA);
            var b = Side(gameDb, index, byUid, teamByKey, listsByRow, pair.UidB);
            // A shared club, team key or registered team stops the whole plan before any edit is
            // collected.
            if (a.Club == b.Club || a.TeamKey == b.TeamKey || a.RegisteredTeam == b.RegisteredTeam)
                throw new InvalidOperationException($"{pair.UidA} and {pair.UidB} are both at club {a.Club} " +
                    $"(team {a.TeamKey}, registered with {a.RegisteredTeam}); a swap moves players between clubs.");
            resolved.Add((a, b));
            plus[a.RowIndex] = b.RowIndex;
            plus[b.RowIndex] = a.RowIndex;
            foreach (var (mover, to) in new[] { (a, b), (b, a) })
            {
                Move(edits, mover, to, gameDate, gameDb);
                Put(edits, mover.ListEntry, to.RowIndex,
                    $"team {mover.TeamKey} list: {mover.Uid} -> {to.Uid}");
                var taking = mover.Team;
                // Captain fields are read from the unedited file, since edits are only collected
                // here. The partner's row takes over the field the mover held.
                if (gameDb.U32(taking.CaptainAt) == mover.RowIndex)
                    Put(edits, taking.CaptainAt, to.RowIndex, $"team {mover.TeamKey} captain: {mover.Uid} -> {to.Uid}");
                if (gameDb.U32(taking.ViceCaptainAt) == mover.RowIndex)
                    Put(edits, taking.ViceCaptainAt, to.RowIndex, $"team {mover.TeamKey} vice-captain: {mover.Uid} -> {to.Uid}");
                pending.Add($"{mover.Uid}: team {mover.TeamKey} (club {mover.Club}) -> team {to.TeamKey} (club {to.Club}" +
                    (to.RegisteredTeam == to.TeamKey ? ")" : $", registered with {to.RegisteredTeam})") +
                    $", {mover.StatusEntries.Count} status entr{(mover.StatusEntries.Count == 1 ? "y" : "ies")}" +
                    (mover.AvailableFor is null ? "" : ", 'available for' cleared"));
            }
        }

        var planned = new Dictionary<string, IReadOnlyList<SaveByteEdit>>
        {
            ["game_db.dat"] = edits.OrderBy(e => e.Key).Select(e => new SaveByteEdit(e.Key, e.Value.Item1, e.Value.Item2)).ToList(),
        };
        // The same swap in the tactics sections the caller shipped; a section
        // with no row to change gets no edits.
        foreach (var name in TacticSections)
        {
            var bytes = sections?.GetValueOrDefault(name);
            if (bytes is null) continue;
            var entries = TacticEdits(bytes, plus);
            if (entries.Count == 0) continue;
            planned[name] = entries;
            pending.Add($"{name}: {entries.Count} player reference(s) swapped");
        }
        return new(resolved, planned, pending);
    }

    /// <summary>The swap, carried into a tactics section: every row number behind a
    /// <see cref="TacticRowTag"/> byte that one of the swapped rows holds is replaced
    /// by its partner's.</summary>
    public static List<SaveByteEdit> TacticEdits(ReadOnlySpan<byte> section, IReadOnlyDictionary<uint, uint> rowSwap)
    {
        ArgumentNullException.ThrowIfNull(rowSwap);
        var edits = new List<SaveByteEdit>();
        // Each tag byte needs four bytes after it.
        for (var i = 0; i + 5 <= section.Length; i++)
        {
            if (section[i] != TacticRowTag) continue;
            var row = BinaryPrimitives.ReadUInt32LittleEndian(section[(i + 1)..]);
            if (!rowSwap.TryGetValue(row, out var swapped)) continue;
            // The offset counts from the start of the section's bytes.
            edits.Add(new SaveByteEdit(i + 1, BitConverter.GetBytes(swapped), $"tactic row {row} -> {swapped}"));
            // Skips the four replaced bytes so that a 2 inside them is not read as a tag. Since
            // the map holds both directions, each reference is swapped exactly once.
            i += 4;
        }
        return edits;
    }

    /// <summary>Decides one person's side of a swap. Throws, naming the problem, if
    /// he cannot be placed in exactly one record, list and registration.</summary>
    static PlayerSwapSide Side(MappedFile f, PersonIndexTable index,
        IReadOnlyDictionary<uint, List<LiveRecord>> records,
        IReadOnlyDictionary<uint, SaveTeamRecord> teamByKey,
        IReadOnlyDictionary<uint, int> listsByRow, uint uid)
    {
        // found is null when the uid has no live record, and the message then says "no".
        if (!records.TryGetValue(uid, out var found) || found.Count != 1)
            throw new InvalidOperationException($"{uid}: {(found is null ? "no" : found.Count.ToString())} live records; a swap needs exactly one.");

        var r = found[0];
        var row = r.RecIndex + 1;
        var key = f.U32(r.Offset + TeamKeyOffset);
        if (!teamByKey.TryGetValue(key, out var team))
            throw new InvalidOperationException($"{uid}: team {key} has no team record whose squad list holds all its players; a swap needs one.");

        var inList = Enumerable.Range(0, team.Rows.Count).Where(i => team.Rows[i] == row).ToList();
        if (inList.Count != 1)
            throw new InvalidOperationException($"{uid}: in team {key}'s squad list {inList.Count} times, not once.");
        // Counts across every selected list, so a row that is also in another team's list stops
        // here.
        if (listsByRow.GetValueOrDefault(row) != 1)
            throw new InvalidOperationException($"{uid}: in {listsByRow.GetValueOrDefault(row)} squad lists. A player on loan, or loaned out, is not swapped.");

        var personAt = PersonRow(f, r.Offset, row, uid)
            ?? throw new InvalidOperationException($"{uid}: his person row was not found after his record.");

        // Between his team key and his person row: registration entries (his row,
        // a known team key, a zero) and status entries (his team key after a 1,
        // with four 0xFF after it).
        var subjectFields = new List<long>();
        var statusEntries = new List<long>();
        for (long c = r.Offset + TeamKeyOffset + 4; c + 8 <= personAt; c++)
        {
            if (f.U32(c) == row && f.U32(c + 8) == 0 && teamByKey.ContainsKey(f.U32(c + 4)))
                subjectFields.Add(c + 4);
            // c starts four bytes past the team key, so c − 1 always lies inside the record.
            if (f.U32(c) == key && f[c - 1] == 1 && f.U32(c + 4) == uint.MaxValue)
                statusEntries.Add(c);
        }

        // Every registration field must name the same team, which Move then overwrites with the
        // partner's.
        var registered = subjectFields.Select(r => f.U32(r)).Distinct().ToList();
        if (registered.Count != 1)
            throw new InvalidOperationException(
                $"{uid}: registration entries naming {(registered.Count == 0 ? "no team" : string.Join(", ", registered))}; " +
                "a swap needs them all to name one team.");

        // The join date is touched only if its word decodes to a date between 1960 and 2100.
        // Otherwise it stays null and Move leaves it.
        var joinedAt = FmDate.DecodeSlotted(f.U32(r.Offset + JoinDateOffset), 1960, 2100)
            .HasValue ? r.Offset + JoinDateOffset : (long?)null;
        // 'Available for' is cleared only where the record holds one.
        long? availableFor = null;
        if (AgreedImportanceReader.Read(f, r, index) is { AvailableForTeam: not null } imp)
            availableFor = imp.Offset + 4;
        return new PlayerSwapSide(uid, row, r.Offset, key, team.Club, team, team.RowAt(inList[0]),
            registered[0], subjectFields, statusEntries, joinedAt, availableFor);
    }

    /// <summary>The person's own row in game_db.dat: his row number followed by his
    /// uid twice, looked for within <see cref="MaxBlob"/> bytes after his live record.</summary>
    public static long? PersonRow(MappedFile f, long live, uint row, uint uid)
    {
        // Length − 12 keeps the three words read at c inside the file. The first match wins.
        var end = Math.Min(live + MaxBlob, f.Length - 12);
        for (long c = live; c < end; c++)
        {
            if (f.U32(c) != row || f.U32(c + 4) != uid || f.U32(c + 8) != uid) continue;
            return c;
        }
        return null;
    }

    /// <summary>One person's share of a swap, as edits: he takes the team key,
    /// registration and status of the person he is swapped with.</summary>
    static void Move(Dictionary<long, (byte[], string)> edits, PlayerSwapSide side, PlayerSwapSide to, DateOnly date, MappedFile f)
    {
        Put(edits, side.LiveOffset + TeamKeyOffset, to.TeamKey, $"{side.Uid} team key");
        foreach (var at in side.Registrations) Put(edits, at, to.RegisteredTeam, $"{side.Uid} registration");
        foreach (var at in side.StatusEntries) Put(edits, at, to.TeamKey, $"{side.Uid} status entry");
        if (side.JoinDate is { } joined)
        {
            // Stamped with the game's date.
            var old = f.U32(joined);
            // old & 0xFE00 keeps bits 9 to 15 of the stored word, and they are OR-ed into the
            // encoded game date.
            Put(edits, joined, FmDate.Encode(date) | (old & 0xFE00), $"{side.Uid} joined");
        }
        // All four bytes become 0xFF.
        if (side.AvailableFor is { } available) Put(edits, available, 0xFFFFFFFF, $"{side.Uid} available-for cleared");
    }

    static void Put(Dictionary<long, (byte[], string)> edits, long offset, uint value, string what)
    {
        // The same bytes twice is one edit; two different values at overlapping
        // offsets are a plan that cannot mean either.
        var bytes = BitConverter.GetBytes(value);
        // Every edit here is four bytes, so [offset, offset + 4) is tested against each held edit.
        // A held edit at 100 and a new one at 102 overlap, since 102 < 104 and 100 < 106.
        foreach (var (at, (old, _)) in edits)
        {
            // A repeat of the same bytes at the same offset returns here, before the overlap test
            // could reject it.
            if (at == offset && old.SequenceEqual(bytes)) return;
            if (offset < at + old.Length && at < offset + 4)
                throw new InvalidOperationException($"Two edits overlap at {offset} ({what}).");
        }

        edits[offset] = (bytes, what);
    }
}
