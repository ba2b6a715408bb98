using System.Buffers.Binary;

namespace FMDatabase;

/// <summary>Reads people out of a decompressed <c>people/all</c> database.</summary>
public sealed partial class PeopleDatabase : IDisposable
{
    /// <summary>
    ///     Build a reader over an already-decompressed database file. The decompressed image is memory-mapped rather than
    ///     read onto the heap.
    /// </summary>
    public static PeopleDatabase Open(string decompressedPath, PersonRecordLayout? expected = null)
        => new(new MappedFile(decompressedPath), expected);


    /// <summary>Ids of the nations in the nation table that fit in 16 bits.</summary>
    private static readonly HashSet<ushort>
        KnownNations = BuildKnownNations();

    private readonly MappedFile _data;
    private const int LayoutSampleSize = 400;

    // Built lazily by UidSlotIndex(). EnumeratePeople() never touches it.
    private Dictionary<uint, int>? _uidSlots;

    /// <summary>Nations whose ids overflow 16 bits, so <see cref="KnownNations" /> cannot carry them.</summary>
    private static readonly HashSet<uint>
        KnownLargeNations = NationTable.Load()
            .All
            .Where(n => n.Id > 0xFFFF)
            .Select(n => (uint)n.Id)
            .ToHashSet();

    public PeopleDatabase(MappedFile data, PersonRecordLayout? expected = null)
    {
        _data = data;
        ExpectedLayout = expected;

        // Set before sampling because Resolve(int) reads biography offsets from Layout. Detection
        // therefore samples through the expected layout, or through FM26 when none was passed.
        Layout = expected ?? PersonRecordLayout.Fm26;

        var sample = SamplePeople(LayoutSampleSize);
        LayoutSampleCount = sample.Count;

        // No people at all - keep the passed layout (or the FM26 default) rather than invent one
        if (sample.Count == 0)
        {
            // Layout keeps its initial value, LayoutScore stays 0, and LayoutFits reports true.
            return;
        }

        // Check the layout that was handed in before searching the others
        if (expected != null)
        {
            LayoutScore = expected.Score(_data, sample, IsKnownNationId);
            // Same 0.8 bar as LayoutFits, so an expected layout that clears it is accepted without
            // ranking the others.
            if (LayoutScore >= 0.8)
            {
                return;
            }
        }

        // Either no expected layout was passed or it does not fit this database well enough. Rank every known layout
        // on the actual bytes and keep the best one, unless the expected layout still scored higher.
        var (rankedLayout, rankedScore) = PersonRecordLayout.Detect(_data, sample, IsKnownNationId);
        // A passed layout that scored below the bar is replaced only by a strictly higher score.
        // On a tie it is kept.
        if (expected == null || rankedScore > LayoutScore)
        {
            Layout = rankedLayout;
            LayoutScore = rankedScore;
        }
    }

    /// <summary>
    ///     The decompressed database. Slices of this are what <see cref="PersonRecord" /> and <see cref="BioRecord" />
    ///     read.
    /// </summary>
    public MappedFile Data
        => _data;

    /// <summary>Body layout fingerprint the rest of this database is decoded against.</summary>
    public PersonRecordLayout Layout { get; }

    /// <summary>
    ///     Layout fingerprint the caller asked for, or <c>null</c> when none was passed. May differ from <see cref="Layout" />
    ///     when the expected layout did not fit this database well enough.
    /// </summary>
    public PersonRecordLayout? ExpectedLayout { get; }

    /// <summary>Fraction of <see cref="LayoutSampleCount" /> that <see cref="Layout" /> decoded into believable people.</summary>
    public double LayoutScore { get; }

    /// <summary>Number of people <see cref="Layout" /> was scored against. Zero when nothing had been resolved.</summary>
    public int LayoutSampleCount { get; }

    /// <returns>
    ///     <c>true</c> when <see cref="Layout" /> decoded the sampled people cleanly enough to trust the rest of the database.
    ///     Returns <c>true</c> when nothing had been resolved at all, since there is then no evidence against the layout.
    /// </returns>
    public bool LayoutFits
        => LayoutSampleCount == 0 || LayoutScore >= 0.8;

    /// <summary>
    /// Id 0 and ids above 0xFFFF are left out. The large ids go into KnownLargeNations instead.
    /// </summary>
    private static HashSet<ushort> BuildKnownNations()
    {
        var table = NationTable.Load();
        var ids = new HashSet<ushort>();

        foreach (var nation in table.All)
        {
            var id = nation.Id;
            if (id > 0 && id <= 0xFFFF)
            {
                ids.Add((ushort)nation.Id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Zero and negative ids fall through to the large set, which only holds ids above 0xFFFF, so
    /// they never match.
    /// </summary>
    private static bool IsKnownNationId(int id)
    {
        if (id > 0 && id <= 0xFFFF)
        {
            return KnownNations.Contains((ushort)id);
        }

        return KnownLargeNations.Contains((uint)id);
    }

    /// <summary>
    ///     Walk forward collecting up to <paramref name="count" /> people that <see cref="Resolve(int)" /> can place, for the
    ///     layout auto-detect to score.
    /// </summary>
    private List<(int TechnicalStart, int BioStart)> SamplePeople(int count)
    {
        var sample = new List<(int TechnicalStart, int BioStart)>(count);
        var data = _data;
        // Keeps the U32 reads at scan + 4 and scan + 8 inside the file.
        var limit = (int)data.Length - 32;

        for (var scan = 4; scan < limit && sample.Count < count; scan++)
        {
            var a = data.U32(scan + 4);
            if (a == 0 || a == uint.MaxValue || data.U32(scan + 8) != a)
            {
                continue;
            }

            var resolution = Resolve(scan);
            if (!resolution.Found)
            {
                continue;
            }

            sample.Add((resolution.TechnicalStart, resolution.BioStart));
            // With the loop's own increment this moves 16 bytes on, past the slot, so overlapping
            // matches of one slot are not sampled twice.
            scan += 15;
        }

        return sample;
    }

    /// <returns>The person with this persistent unique id, or <c>null</c> when the id is not present in the database.</returns>
    public PersonRecord? Find(uint uniqueId)
    {
        var slot = FindUidSlot(uniqueId);
        return slot.HasValue ? Resolve(uniqueId, slot.Value) : null;
    }

    /// <summary>
    ///     Index of every persistent unique id to the <see cref="UidSlot" /> offset that holds it, in the order the slots
    ///     occur. Built on first use and held for the life of this instance.
    /// </summary>
    public Dictionary<uint, int> UidSlotIndex()
        => LazyInitializer.EnsureInitialized(
            ref _uidSlots,
            BuildUidSlotIndex);

    private Dictionary<uint, int> BuildUidSlotIndex()
    {
        // Presized so the dictionary does not rehash repeatedly while it fills.
        var index = new Dictionary<uint, int>(capacity: 700_000);
        var data = _data;
        var limit = (int)data.Length - 16;

        if (limit <= 0)
        {
            return index;
        }

        // limit + 16 is the file length, so the whole file is searched.
        var haystack = _data.Slice(0, limit + 16);

        // After each hit the search resumes 16 bytes on, past the slot just indexed.
        for (var cursor = 0; cursor < limit; cursor += 15, cursor++)
        {
            cursor = RepeatedU32Scan.Next(haystack, cursor, limit - 1);
            if (cursor < 0)
            {
                break;
            }

            // The first occurrence wins, matching FindUidSlot()
            index.TryAdd(data.U32(cursor + 4), cursor);
        }

        return index;
    }

    /// <summary>Resolve the person recorded against the UID slot beginning at the given offset.</summary>
    public PersonRecord? FindAt(uint uniqueId, int uidSlotHeaderOffset)
    {
        // A slot is 16 bytes, so all of them must lie inside the file.
        if (uidSlotHeaderOffset < 0 || uidSlotHeaderOffset + 16 > _data.Length)
        {
            return null;
        }

        var slot = new UidSlot(
            uidSlotHeaderOffset,
            IdA: _data.U32(uidSlotHeaderOffset),
            IdC: _data.U32(uidSlotHeaderOffset + 12));

        // A slot whose ids disagree is not a person slot and must not resolve.
        if (_data.U32(uidSlotHeaderOffset + 4) != uniqueId || _data.U32(uidSlotHeaderOffset + 8) != uniqueId)
        {
            return null;
        }

        return Resolve(uniqueId, slot);
    }

    /// <summary>Resolve the person recorded against a known UID slot.</summary>
    private PersonRecord? Resolve(uint uniqueId, in UidSlot slot)
    {
        var headerOffset = FindPreviousHeader(in slot, 4000);
        if (headerOffset == null)
        {
            return null;
        }

        // The technical region starts 62 bytes after the header. At() subtracts the same 62, so
        // the two must stay in step.
        var technicalStart = headerOffset.Value + 62;
        // The header has to precede the slot, or there is no technical region between them.
        if (technicalStart >= slot.HeaderOffset)
        {
            return null;
        }

        var bioStart = FindBioStart(technicalStart, slot.HeaderOffset);
        if (bioStart == null)
        {
            return null;
        }

        return new PersonRecord(
            _data,
            Layout,
            uniqueId,
            headerOffset.Value,
            technicalStart,
            bioStart.Value,
            slot.HeaderOffset);
    }

    /// <summary>Resolve a person whose technical region and biography starts are already known.</summary>
    public PersonRecord At(uint uniqueId, int technicalStart, int bioStart)
        => new(
            _data,
            Layout,
            uniqueId,
            headerOffset: technicalStart - 62,
            technicalStart: technicalStart,
            bioStart: bioStart,
            uidSlotOffset: -1);

    /// <summary>Locate the first UID slot for an id.</summary>
    private UidSlot? FindUidSlot(uint uniqueId)
    {
        // Both ids of a UID slot are written as the same value. The first occurrence is preferred.
        Span<byte> pattern = stackalloc byte[8];
        // The id written twice, little-endian, so one IndexOf finds the two equal middle words of
        // a slot.
        BinaryPrimitives.WriteUInt32LittleEndian(pattern, uniqueId);
        BinaryPrimitives.WriteUInt32LittleEndian(pattern.Slice(4), uniqueId);

        var uidSlotOffset = _data.Span.IndexOf(pattern);
        // Covers both "not found" (-1) and a match too close to the start to leave room for the
        // first word.
        if (uidSlotOffset < 4)
        {
            return null;
        }

        var headerOffset = uidSlotOffset - 4;
        var idA = _data.U32(headerOffset);
        var idB = _data.U32(headerOffset + 4);
        var idC = _data.U32(headerOffset + 8);
        var tail = _data.U32(headerOffset + 12);

        if (idB != uniqueId || idC != uniqueId)
        {
            return null;
        }

        // IdC receives the word at +12, as in the other places a UidSlot is built.
        return new UidSlot(headerOffset, idA, tail);
    }

    /// <summary>
    ///     Locate the biography start for a person: the best-scoring position from <paramref name="technicalStart" /> up to
    ///     the UID slot at which the date of birth decodes and the preset attributes are in range.
    /// </summary>
    private int? FindBioStart(int technicalStart, int uidSlotOffset)
    {
        int? best = null;
        // Every position that passes the checks scores at least 3, so the first one is always
        // taken.
        var bestScore = -1;

        for (var d = technicalStart; d < uidSlotOffset; d++)
        {
            // Later positions only lie further on, so nothing after this can fit.
            if (d + 32 > _data.Length)
            {
                break;
            }

            var date = FmDate.Decode(_data.U32(d), minYear: 1930, maxYear: 2016);
            if (date == null)
            {
                continue;
            }

            // If it is that far away it is not the bio start
            if (d + Layout.BioRelationshipCount >= _data.Length)
            {
                break;
            }

            // These fields are preset. They are 0-20 if a person
            if (_data[d + Layout.BioAdaptability] > 20)
            {
                continue;
            }

            var allHiddenValid = true;
            var anyHiddenSet = false;
            for (var i = 0; i < 7; i++)
            {
                // These fields are preset. They are 0-20 if a person
                var b = _data[d + Layout.BioHidden + i];
                if (b > 20)
                {
                    allHiddenValid = false;
                    break;
                }

                anyHiddenSet |= b != 0;
            }

            if (!allHiddenValid)
            {
                continue;
            }

            var nation = _data.U16(d + Layout.BioNation);
            // Example: a 16-bit known nation in 1-2000 with some hidden value set scores 3 + 2 + 3
            // + 2 = 10. With no hidden value set it scores 8.
            var score = 3
                        + (nation is >= 1 and <= 2000 ? 2 : 0)
                        + (KnownNations.Contains(nation) ? 3 : 0)
                        + (anyHiddenSet ? 2 : 0);

            // A nation id above 65535 cannot be in `KnownNations`, although it can be worth a lot.
            if (KnownLargeNations.Contains(_data.U32(d + Layout.BioNation)))
            {
                score += 5;
            }

            // Strict comparison, so on equal scores the earliest position wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = d;
            }
        }

        return best;
    }

    /// <summary>
    ///     Every person recorded in the database, in file order. Records whose UID slot does not resolve to a person are skipped.
    /// </summary>
    public IEnumerable<PersonRecord> EnumeratePeople()
    {
        var data = _data;
        var limit = (int)data.Length - 32;
        var threads = ReadConcurrency.Threads;
        // Both buffers are reused for every batch. Only indices below found are read, and all of
        // those were written in the current batch.
        var candidates = new int[65536];
        var resolved = new Resolution[65536];

        // First offset a following person may be yielded from, so that a slot already yielded is not yielded again.
        var next = 0;
        // Runs lazily: no scanning happens until the caller enumerates. Each batch is fully
        // resolved before any of it is yielded.
        for (var scan = 4; scan < limit;)
        {
            // Collect a batch of candidate UID slots: two equal middle words that are neither 0 nor all ones.
            var found = 0;
            while (found < candidates.Length && scan < limit)
            {
                var idA = data.U32(scan + 4);
                if (idA != 0 && idA != uint.MaxValue && data.U32(scan + 8) == idA)
                {
                    candidates[found++] = scan;
                }

                scan++;
            }

            if (found == 0)
            {
                break;
            }

            // Resolving the slot and biography is the expensive part. Do it in parallel
            if (threads > 1 && found > 1)
            {
                // Each iteration writes only its own index of resolved, so no locking is needed.
                // Order is restored by the loop below.
                Parallel.For(
                    0,
                    found,
                    new ParallelOptions { MaxDegreeOfParallelism = threads },
                    i => resolved[i] = Resolve(candidates[i]));
            }
            else
            {
                for (var i = 0; i < found; i++)
                {
                    resolved[i] = Resolve(candidates[i]);
                }
            }

            // Yield in file order
            for (var i = 0; i < found; i++)
            {
                var candidate = candidates[i];
                // An accepted slot suppresses any candidate that starts inside its 16 bytes.
                if (candidate < next || !resolved[i].Found)
                {
                    continue;
                }

                yield return new PersonRecord(
                    data,
                    Layout,
                    data.U32(candidate + 4),
                    resolved[i].HeaderOffset,
                    resolved[i].TechnicalStart,
                    resolved[i].BioStart,
                    candidate);

                // Skip the rest of the 16-byte UID slot just yielded.
                next = candidate + 16;
            }
        }
    }

    private Resolution Resolve(int uidSlotOffset)
    {
        var data = _data;

        var slot = new UidSlot(
            uidSlotOffset,
            IdA: data.U32(uidSlotOffset),
            IdC: data.U32(uidSlotOffset + 12));

        var headerOffset = FindPreviousHeader(in slot, 4000);
        if (headerOffset == null)
        {
            // A default Resolution has Found false, which callers treat as "not a person".
            return default;
        }

        var technicalStart = headerOffset.Value + 62;
        if (technicalStart >= slot.HeaderOffset)
        {
            return default;
        }

        if (!PersonRecord.LooksLikeAPerson(data, technicalStart))
        {
            return default;
        }

        var bioStart = FindBioStart(technicalStart, slot.HeaderOffset);
        return bioStart != null
            ? new Resolution(true, headerOffset.Value, technicalStart, bioStart.Value)
            : default;
    }

    /// <summary>
    ///     Every biography in the database whose date of birth, nation and preset attributes decode, in file order.
    /// </summary>
    public IEnumerable<BioRecord> EnumerateBioRecords()
    {
        var data = _data;

        // Leaves room for a length of up to 48 plus the biography reads that follow it.
        var limit = (int)data.Length - 48 - 64;

        // Starting at 32 keeps the look-back reads at scan - 11 inside the file.
        for (var scan = 32; scan < limit; scan++)
        {
            if (data[scan - 1] != 0 || data[scan - 6] != 0 || data[scan - 11] != 0)
            {
                continue;
            }

            var length = data.U32(scan);
            // Caps the skip, so bioStart stays at most 52 bytes past scan.
            if (length > 48)
            {
                continue;
            }

            var bioStart = scan + 4 + (int)length;

            var date = FmDate.Decode(data.U32(bioStart), minYear: 1930, maxYear: 2016);
            if (date == null)
            {
                continue;
            }

            var layout = Layout;
            if (bioStart + layout.BioRelationshipCount >= data.Length)
            {
                continue;
            }

            var nation = data.U16(bioStart + layout.BioNation);

            // A 16-bit nation in 1-2000 passes, or a 32-bit value from the large-nation set. No
            // other nation id is accepted.
            if (nation is < 1 or > 2000 && !KnownLargeNations.Contains(data.U32(bioStart + layout.BioNation)))
            {
                continue;
            }

            // These fields are preset. They are 0-20 if a person
            if (data[bioStart + layout.BioAdaptability] > 20)
            {
                continue;
            }

            var hiddenValid = true;
            for (var i = 0; i < 7; i++)
            {
                // These fields are preset. They are 0-20 if a person.
                if (data[bioStart + layout.BioHidden + i] > 20)
                {
                    hiddenValid = false;
                    break;
                }
            }

            if (!hiddenValid)
            {
                continue;
            }

            var name = NameBlock.Read(data, bioStart);
            if (name == null)
            {
                continue;
            }

            yield return new BioRecord(data, bioStart, name.Value, Layout);
            // With the loop increment, the scan resumes one byte past the biography start just
            // yielded.
            scan = bioStart;
        }
    }

    /// <summary>
    ///     Find the first UID slot within <paramref name="span" /> bytes after a biography that resolves to a person header,
    ///     and the technical region start of that person.
    /// </summary>
    /// <returns>
    ///     The unique id and the technical region start, or <c>null</c> when no UID slot in range resolves.
    /// </returns>
    public (uint Id, int TechnicalStart)? ResolveTechnicalStart(in BioRecord record, int span = 1500)
    {
        // The 12-byte margin keeps the reads at cursor + 4 and headerOffset + 12 inside the file.
        var end = Math.Min((int)_data.Length - 12, record.BioStart + span);

        for (var cursor = record.BioStart; cursor < end; cursor++)
        {
            var value = _data.U32(cursor);
            if (value == 0 || value == uint.MaxValue || _data.U32(cursor + 4) != value)
            {
                continue;
            }

            var headerOffset = cursor - 4;
            if (headerOffset < 0)
            {
                continue;
            }

            var idB = _data.U32(headerOffset + 4);
            var idC = _data.U32(headerOffset + 8);

            if (idB != idC || idB == 0)
            {
                continue;
            }

            var slot = new UidSlot(
                headerOffset,
                IdA: _data.U32(headerOffset),
                IdC: _data.U32(headerOffset + 12));

            var personHeader = FindPreviousHeader(in slot, 4000);
            if (personHeader.HasValue)
            {
                // Same 62-byte step from header to technical region as Resolve uses.
                return (idB, personHeader.Value + 62);
            }
        }

        return null;
    }

    /// <summary>The header of a UID slot: its offset and its first and last words.</summary>
    public readonly record struct UidSlot(
        int HeaderOffset,
        uint IdA,
        uint IdC);

    private readonly record struct Resolution(bool Found, int HeaderOffset, int TechnicalStart, int BioStart);

    public void Dispose()
    {
        _data.Dispose();
    }
}
