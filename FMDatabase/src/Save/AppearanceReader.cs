/*
 * Builds a per-person appearance map from a mapped save by layering several byte scans and
 * optional change-journal edits. Read first maps pool ids to created-person uids, then scans name
 * records for ethnicity. It adds body type, height and derived weight from live records, applies
 * journal overrides, and finally merges appearance blocks found near each person's encoded birth
 * date. The block scan runs in parallel slices; each slice builds its own unique and conflicted
 * sets, which are combined afterwards, so slices share only read-only inputs. Later layers mostly
 * replace a field only when they supply a value.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace FMDatabase.Save;

public static class AppearanceReader
{
    /// <summary>
    /// Holds the same five tags that IsJournalProperty accepts, in the same order.
    /// </summary>
    public static IReadOnlyList<string> JournalProperties { get; } = ["Phcl", "Phln", "Pskt", "Porl", "Peth"];

    /// <summary>
    /// Counts the bytes from the end of a name record's strings to its trailing uid; the ethnicity
    /// byte sits at EthnicityColumn inside them.
    /// </summary>
    const int TailLength = 14;
    const int EthnicityColumn = 4;

    const int MaxNameLength = 40;
    /// <summary>
    /// Values from CreatedFloor up to PoolFloor are the source uids ReadPoolSources accepts; values
    /// from PoolFloor up to PoolCeiling are pool ids that are resolved through the map it builds.
    /// </summary>
    const uint CreatedFloor = 2000000000;
    const uint PoolFloor = 2100000000;
    const uint PoolCeiling = 2110000000;

    const string HairColourTag = "Phcl";
    const string HairLengthTag = "Phln";
    const string SkinToneTag = "Pskt";
    const string FlagsTag = "Porl";
    const string EthnicityTag = "Peth";

    const int BlockSearchNear = 80;
    /// <summary>
    /// Bounds how far before a matched uid the birth date may lie; scanning starts at this offset
    /// so the search window never begins before the file.
    /// </summary>
    const int BlockSearchFar = 512;
    const int PersonFlagsBeforeUid = 12;
    const int MaxHairColourGroup = 0x12;
    /// <summary>
    /// Sets the window length passed to save.Windows by both string scans.
    /// </summary>
    const int LongestNameRecord = 1 << 20;

    public static Dictionary<uint, SaveAppearance> Read(
        MappedFile save,
        PersonIndexTable index,
        IEnumerable<LiveRecord> liveRecords,
        ReadOnlyMemory<byte>? changesetBytes = null,
        MappedFile? changesetFile = null,
        IReadOnlyDictionary<uint, DateOnly>? datesOfBirth = null,
        DateOnly? gameDate = null,
        Func<uint, bool?>? isFemale = null,
        IEnumerable<Changeset.ChangeRecord>? changesetRecords = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(liveRecords);

        // The pool map must exist before the other steps, because trailing uids and journal uids
        // are both resolved through it.
        var sources = ReadPoolSources(save);
        var tails = ReadNameTails(save, index, sources);

        var appearances = new Dictionary<uint, SaveAppearance>(tails.Count);

        // Every name tail gets an entry, even when its ethnicity byte was out of range and stored
        // as null.
        foreach (var (uid, tail) in tails)
            appearances[uid] = new SaveAppearance(uid) { Ethnicity = tail.Ethnicity };

        foreach (var record in liveRecords)
        {
            if (record.Uid is not { } uid) { continue; }

            var appearance = appearances.TryGetValue(uid, out var existing) ? existing : new(uid);
            // A zero body type or height counts as missing, so the earlier value stays; weight is
            // always recomputed from whichever pair results.
            var bodyType = record.BodyType > 0 ? record.BodyType : appearance.BodyType;
            var height = record.HeightCm > 0 ? record.HeightCm : appearance.HeightCm;

            appearances[uid] = appearance with
            {
                BodyType = bodyType,
                HeightCm = height,
                WeightKg = FmWeight.Kilograms(height, bodyType),
            };
        }

        // Only one journal source is used, chosen in this order: parsed records, then mapped file,
        // then raw bytes.
        Dictionary<uint, Override>? overrides =
            changesetRecords is not null ? ReadOverrides(changesetRecords, sources)
            : changesetFile is not null ? ReadOverrides(changesetFile, sources)
            : changesetBytes is { } bytes ? ReadOverrides(bytes, sources)
            : null;

        if (overrides is not null)
            foreach (var (uid, edit) in overrides)
            {
                var appearance = appearances.TryGetValue(uid, out var existing) ? existing : new(uid);
                // Non-null journal fields replace earlier values, except ethnicity: a name-tail
                // ethnicity wins and the journal only fills a gap.
                appearances[uid] = appearance with
                {
                    HairColour = edit.HairColour ?? appearance.HairColour,
                    HairLength = edit.HairLength ?? appearance.HairLength,
                    SkinTone = edit.SkinTone ?? appearance.SkinTone,
                    Flags = edit.Flags ?? appearance.Flags,
                    Ethnicity = appearance.Ethnicity ?? edit.Ethnicity,
                };
            }

        // The block step runs last and only when dates are given; through MergeBlock its non-null
        // fields win over every earlier layer.
        if (datesOfBirth is not null && datesOfBirth.Count > 0)
            foreach (var (uid, fromBlock) in ReadBlockAppearance(save, datesOfBirth, gameDate, isFemale))
                appearances[uid] = appearances.TryGetValue(uid, out var existing) ? MergeBlock(existing, fromBlock) : fromBlock;

        return appearances;
    }

    public static Dictionary<uint, SaveAppearance> ReadBlockAppearance(
        MappedFile save,
        IReadOnlyDictionary<uint, DateOnly> datesOfBirth,
        DateOnly? gameDate = null,
        Func<uint, bool?>? isFemale = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(datesOfBirth);

        var blocks = ReadAppearanceBlocks(save, datesOfBirth);
        var appearances = new Dictionary<uint, SaveAppearance>(blocks.Count);

        foreach (var (uid, (block, _, personFlags)) in blocks)
        {
            // A null answer from isFemale counts as not female.
            var female = isFemale?.Invoke(uid) == true;
            var age = gameDate is { } today && datesOfBirth.TryGetValue(uid, out var born)
                ? FaceRolls.AgeOn(born, today) : (int?)null;
            // gameDate!.Value is only reached when age is non-null, which already requires
            // gameDate, so the short-circuit keeps it from throwing.
            var rolled = block.IsRolled
                || age is null
                || !FaceRolls.ProvablyUnrolled(block.Ethnicity, block.HairColourGroup, block.SkinTone, uid, datesOfBirth[uid], gameDate!.Value, female);
            var facials = ((int?)block.FacialHairLength, (int?)block.FaceDetail);

            // When the block is provably unrolled, its stored facial bytes are replaced by
            // FaceRolls values; female persons always get facial hair length 0.
            if (!rolled)
                facials = (
                    female ? 0 : FaceRolls.FacialHairLength(block.Ethnicity, age!.Value, uid),
                    FaceRolls.FaceDetail(block.HairColourGroup, age!.Value, block.SkinTone, uid));

            // Eye colour and facial hair colour are kept only for rolled blocks. Skin tone is
            // shifted from 0..19 to 1..20, the same range ReadOverrides accepts for Pskt.
            appearances[uid] = new SaveAppearance(uid)
            {
                AppearanceGenerated = rolled,
                EyeColour = rolled ? block.EyeColour : null,
                FacialHairLength = facials.Item1,
                FacialHairColour = rolled ? block.FacialHairColour : null,
                FaceDetail = facials.Item2,
                HairColourGroup = block.HairColourGroup is >= 1 and <= MaxHairColourGroup ? block.HairColourGroup : null,
                Ethnicity = block.Ethnicity <= 10 || block.Ethnicity == 255 ? block.Ethnicity : null,
                SkinTone = block.SkinTone <= 0x13 ? block.SkinTone + 1 : null,
                HairLength = DisplayedHairLength(block.HairLength, age, uid, female, personFlags),
                PersonFlags = personFlags,
            };
        }

        return appearances;
    }

    /// <summary>
    /// Native lengths 0 to 3 pass through unchanged. A 4 maps to 2 (female) or 1 only when age is
    /// known, flag 0x08 is set, 0x800 is clear and age is under 32 + uid % 38. For example, uid 100
    /// gives 32 + 24 = 56, so at age 40 a male gets 1. Every other value gives null.
    /// </summary>
    public static int? DisplayedHairLength(int native, int? age, uint uniqueId, bool female, long personFlags) =>
        native switch
        {
            >= 0 and <= 3 => native,
            4 when age is { } years &&
                (personFlags & 0x08) != 0 &&
                (personFlags & 0x800) == 0 &&
                years < 32 + uniqueId % 38 => female ? 2 : 1,
            _ => null,
        };

    /// <summary>
    /// Non-null block fields win; fields the block never sets, such as body type and height, stay
    /// as they were.
    /// </summary>
    public static SaveAppearance MergeBlock(SaveAppearance existing, SaveAppearance fromBlock) =>
        existing with
        {
            AppearanceGenerated = fromBlock.AppearanceGenerated ?? existing.AppearanceGenerated,
            EyeColour = fromBlock.EyeColour ?? existing.EyeColour,
            FacialHairLength = fromBlock.FacialHairLength ?? existing.FacialHairLength,
            FacialHairColour = fromBlock.FacialHairColour ?? existing.FacialHairColour,
            FaceDetail = fromBlock.FaceDetail ?? existing.FaceDetail,
            HairColourGroup = fromBlock.HairColourGroup ?? existing.HairColourGroup,
            Ethnicity = fromBlock.Ethnicity ?? existing.Ethnicity,
            SkinTone = fromBlock.SkinTone ?? existing.SkinTone,
            HairLength = fromBlock.HairLength ?? existing.HairLength,
            PersonFlags = fromBlock.PersonFlags ?? existing.PersonFlags,
        };

    /// <summary>
    /// One pass over the save finds each person's appearance block by its live dateOfBirth field.
    /// </summary>
    static Dictionary<uint, (AppearanceBlock Block, int Distance, uint PersonFlags)> ReadAppearanceBlocks(
        MappedFile save,
        IReadOnlyDictionary<uint, DateOnly> datesOfBirth)
    {
        // 262144 words of 64 bits give 16,777,216 bits, one for each 24-bit FilterBit result.
        var encoded = new Dictionary<uint, uint>(datesOfBirth.Count);
        var filter = new ulong[262144];

        foreach (var (uid, birth) in datesOfBirth)
        {
            encoded[uid] = FmDate.Encode(birth);

            var bit = FilterBit(uid);

            // bit >> 6 picks the word and the low six bits pick the bit inside it.
            filter[bit >> 6] |= 1UL << (int)(bit & 63);
        }

        // sequential is the last offset where a u32 still fits. For a 10,000-byte file it is 9996,
        // so span = 9485 positions from 512. A file shorter than 516 bytes gives zero slices and
        // an empty result.
        var sequential = save.Length - 4;
        var span = sequential - BlockSearchFar + 1;
        var slices = span <= 0 ? 0 : Math.Min(span, Environment.ProcessorCount * 4);
        var parts = new (Dictionary<uint, (AppearanceBlock Block, int Distance, uint PersonFlags)> Unique, HashSet<uint> Conflicted)[slices];

        Parallel.For(0, slices, i =>
        {
            // Integer division splits the range into contiguous slices with no gaps; for span 10
            // and 3 slices they are 512..514, 515..517 and 518..521.
            var first = BlockSearchFar + span * i / slices;
            var last = BlockSearchFar + span * (i + 1) / slices - 1;

            parts[i] = ScanAppearanceBlocks(save, encoded, filter, first, last);
        });

        var unique = new Dictionary<uint, (AppearanceBlock Block, int Distance, uint PersonFlags)>();
        var conflicted = new HashSet<uint>();

        // Slices are combined by the same rules as inside a slice: a different block marks a
        // conflict, and an equal block keeps the smaller distance.
        foreach (var (found, conflict) in parts)
        {
            conflicted.UnionWith(conflict);

            foreach (var (uid, candidate) in found)
            {
                if (!unique.TryGetValue(uid, out var existing))
                    unique[uid] = candidate;
                else if (existing.Block != candidate.Block)
                    conflicted.Add(uid);
                else if (candidate.Distance < existing.Distance)
                    unique[uid] = candidate;
            }
        }

        // A uid seen with two different blocks anywhere is dropped completely, however many times
        // either block matched.
        foreach (var uid in conflicted)
            unique.Remove(uid);

        return unique;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    static (Dictionary<uint, (AppearanceBlock Block, int Distance, uint PersonFlags)> Unique, HashSet<uint> Conflicted)
        ScanAppearanceBlocks(
            MappedFile save,
            Dictionary<uint, uint> encoded,
            ulong[] filter,
            long from,
            long to)
    {
        var unique = new Dictionary<uint, (AppearanceBlock Block, int Distance, uint PersonFlags)>();
        var conflicted = new HashSet<uint>();

        Span<byte> needle = stackalloc byte[4];

        for (var birthAt = from; birthAt <= to; birthAt++)
        {
            // Every byte offset, aligned or not, is read as a possible uid; the bit filter rejects
            // most values before the dictionary lookup.
            var value = save.U32(birthAt);
            var bit = FilterBit(value);

            if ((filter[bit >> 6] & (1UL << (int)(bit & 63))) == 0 || !encoded.TryGetValue(value, out var days))
                continue;

            // The needle holds the encoded date least significant byte first.
            needle[0] = (byte)days;
            needle[1] = (byte)(days >> 8);
            needle[2] = (byte)(days >> 16);
            needle[3] = (byte)(days >> 24);

            var start = birthAt - BlockSearchFar;

            if (start < 0)
                continue;

            // The slice spans 436 bytes, so the date must lie between 512 and 77 bytes before the
            // uid; LastIndexOf takes the occurrence closest to it.
            var lastInBlock = System.MemoryExtensions.LastIndexOf(save.Slice(start, BlockSearchFar - 76), needle);

            if (lastInBlock < 0)
                continue;

            var tailEnd = start + lastInBlock;

            if (tailEnd + TailLength - 1 > save.Length)
                continue;

            // The nine appearance bytes follow the 4-byte date at offsets 4 to 12.
            var block = new AppearanceBlock(
                FirstLanguage: save[tailEnd + 4],
                Ethnicity: save[tailEnd + 5],
                HairColourGroup: save[tailEnd + 6],
                HairLength: save[tailEnd + 7],
                SkinTone: save[tailEnd + 8],
                FacialHairLength: save[tailEnd + 9],
                FacialHairColour: save[tailEnd + 10],
                FaceDetail: save[tailEnd + 11],
                EyeColour: save[tailEnd + 12]);

            // A byte outside its accepted range means this date hit is not an appearance block, so
            // the match is skipped.
            if (block.EyeColour is < 2 or > 6 || block.FacialHairLength > 3 || block.FacialHairColour > 6 || block.FaceDetail > 10)
                continue;

            var distance = (int)(birthAt - tailEnd);
            // The person flags are read 12 bytes before the matched uid.
            var personFlags = save.U32(birthAt - PersonFlagsBeforeUid);

            if (!unique.TryGetValue(value, out var existing))
            {
                unique[value] = (block, distance, personFlags);

                continue;
            }

            // Record-struct equality compares all nine bytes. A conflicting uid stays in unique
            // here; the caller removes it after merging.
            if (existing.Block != block)
            {
                conflicted.Add(value);

                continue;
            }

            if (distance < existing.Distance)
                unique[value] = (block, distance, personFlags);
        }

        return (unique, conflicted);
    }

    /// <summary>
    /// The multiply wraps modulo 2^32, and the shift by 8 leaves a 24-bit index from 0 to
    /// 16,777,215.
    /// </summary>
    static uint FilterBit(uint value) => (value * 2654435761u) >> 8;

    /// <summary>
    /// Scans for name records, each found by a five-byte marker preceded by a row uid and followed
    /// by up to five strings and a fixed tail. It returns the ethnicity from the first record seen
    /// for each actor.
    /// </summary>
    static Dictionary<uint, Tail> ReadNameTails(MappedFile save, PersonIndexTable index, IReadOnlyDictionary<uint, uint> poolToCurrent)
    {
        var tails = new Dictionary<uint, Tail>();
        var sequential = save.Length - 96;
        ReadOnlySpan<byte> recordMarker = [2, 255, 255, 255, 255];

        foreach (var window in save.Windows(LongestNameRecord))
        {
            var bytes = window.Bytes.Span;
            // Starting at 9 in the first window keeps recordAt - 9 from going negative.
            var from = window.Start == 0 ? 9 : 0;

            while (from < window.ScanLength)
            {
                var found = bytes[from..].IndexOf(recordMarker);

                if (found < 0)
                    break;

                var marker = from + found;

                // Advancing by one byte lets markers that overlap the current one still be found.
                from = marker + 1;

                if (marker >= window.ScanLength)
                    break;

                var recordAt = window.Start + marker;

                // Records starting within the last 96 bytes of the file end the scan.
                if (recordAt >= sequential)
                    break;

                var uid = save.U32(recordAt - 9);

                // The row uid nine bytes before the marker must lie between 1 and the index's
                // RowLimit.
                if (uid == 0 || uid > index.RowLimit)
                    continue;

                var cursor = recordAt + 5;
                var strings = 0;

                while (strings < 5 && TrySkipString(save, ref cursor))
                    strings++;

                // At least one string must have been skipped, and the tail must fit inside the
                // file.
                if (strings == 0 || cursor + TailLength > save.Length)
                    continue;

                // A uid stored after the tail is preferred; otherwise the row is resolved through
                // the index at uid - 1. When neither gives a uid, the record is skipped.
                var actorUid = TrailingUid(save, cursor, poolToCurrent) ?? index.Resolve(uid - 1);

                if (actorUid is not { } actor || tails.ContainsKey(actor))
                    continue;

                var ethnicity = save[cursor + EthnicityColumn];

                // An out-of-range ethnicity is stored as null, but the actor is still claimed, so
                // later records for it are ignored.
                tails[actor] = new(ethnicity <= 10 || ethnicity == 255 ? ethnicity : null);
            }
        }

        return tails;
    }

    static uint? TrailingUid(MappedFile save, long cursor, IReadOnlyDictionary<uint, uint> poolToCurrent)
    {
        if (cursor + TailLength + 4 > save.Length)
            return null;

        var value = save.U32(cursor + TailLength);

        // A pool id with no known source gives null rather than falling through to the person-uid
        // check.
        if (value is >= PoolFloor and < PoolCeiling)
            return poolToCurrent.TryGetValue(value, out var actor) ? actor : null;

        return IsPersonUid(value) ? value : null;
    }

    /// <summary>
    /// Accepts uids from 1000 up to one billion, or from CreatedFloor up to 2,150,000,000.
    /// </summary>
    static bool IsPersonUid(uint value) => value is >= 1000 and < 1_000_000_000 || value is >= CreatedFloor and < 2_150_000_000;

    /// <summary>
    /// Reads a u32 length from 1 to 40 and requires a first byte that is an ASCII letter or at
    /// least 0x80. On failure the cursor is left unchanged.
    /// </summary>
    static bool TrySkipString(MappedFile save, ref long cursor)
    {
        if (cursor + 4 > save.Length)
            return false;

        var length = (int)save.U32(cursor);

        if (length is < 1 or > MaxNameLength || cursor + 4 + length > save.Length)
            return false;

        var first = save[cursor + 4];

        if (!char.IsLetter((char)first) && first < 0x80)
            return false;

        cursor += 4 + length;
        return true;
    }

    /// <summary>
    /// Pairs created-person uids with the pool id stored directly after them.
    /// </summary>
    static Dictionary<uint, uint> ReadPoolSources(MappedFile save)
    {
        var sources = new Dictionary<uint, uint>();
        var last = save.Length - 8;

        foreach (var window in save.Windows(LongestNameRecord))
        {
            var bytes = window.Bytes.Span;
            var offset = window.Start == 0 ? 3 : 0;

            while (offset < window.ScanLength && offset < bytes.Length)
            {
                // Every value from CreatedFloor up to PoolFloor has a top byte between 'w' and '}'
                // (0x77 to 0x7D), so each hit is read as the last byte of a u32 that starts three
                // bytes earlier.
                var found = bytes[offset..].IndexOfAnyInRange((byte)'w', (byte)'}');

                if (found < 0)
                    break;

                var tag = offset + found;

                offset = tag + 1;

                var uidAt = window.Start + tag - 3;

                if (uidAt >= last)
                    break;

                if (uidAt < 0)
                    continue;

                var sourceUid = save.U32(uidAt);

                if (sourceUid is < CreatedFloor or >= PoolFloor)
                    continue;

                var tail = save.U32(uidAt + 4);

                if (tail is < PoolFloor or >= PoolCeiling)
                    continue;

                // When a pool id appears more than once, the first source found wins.
                sources.TryAdd(tail, sourceUid);
            }
        }

        return sources;
    }

    static Dictionary<uint, Override> ReadOverrides(ReadOnlyMemory<byte> save, IReadOnlyDictionary<uint, uint> poolToCurrent)
        => ReadOverrides(Changeset.ChangeJournal.Read(save, Wanted), poolToCurrent);

    static Dictionary<uint, Override> ReadOverrides(MappedFile save, IReadOnlyDictionary<uint, uint> poolToCurrent)
        => ReadOverrides(Changeset.ChangeJournal.Read(save, Wanted), poolToCurrent);

    /// <summary>
    /// Keeps only person records whose property is one of the five journal tags.
    /// </summary>
    static bool Wanted(Changeset.ChangeRecord r) => r.IsPerson && IsJournalProperty(r.Property);

    public static bool IsJournalProperty(string property) =>
        property is HairColourTag or HairLengthTag or SkinToneTag or FlagsTag or EthnicityTag;

    static Dictionary<uint, Override> ReadOverrides(IEnumerable<Changeset.ChangeRecord> records, IReadOnlyDictionary<uint, uint> poolToCurrent)
    {
        var overrides = new Dictionary<uint, Override>();

        foreach (var record in records)
        {
            if (!record.IsPerson || !IsJournalProperty(record.Property))
                continue;

            // Only numeric value kinds carry an appearance value; other kinds are ignored.
            if (record.NewValue.Kind is not (Changeset.TypedValueKind.Raw4 or Changeset.TypedValueKind.Raw4Alt) and
                not (Changeset.TypedValueKind.UInt64 or Changeset.TypedValueKind.EntityId))
                continue;

            var uid = poolToCurrent.TryGetValue(record.UniqueId, out var current) ? current : record.UniqueId;
            var value = record.NewValue.Number;
            // A uid with no entry yet starts from a default Override with all fields null.
            overrides.TryGetValue(uid, out var edit);

            // For each field the last matching record wins. An out-of-range value sets that field
            // back to null, so Read keeps the earlier value. Peth is handled by the default arm.
            overrides[uid] = record.Property switch
            {
                HairColourTag => edit with { HairColour = value is <= 6 ? (int)value : null },
                HairLengthTag => edit with { HairLength = value is <= 3 ? (int)value : null },
                SkinToneTag => edit with { SkinTone = value is >= 1 and <= 20 ? (int)value : null },
                FlagsTag => edit with { Flags = (long)value },
                _ => edit with { Ethnicity = value is <= 10 or 255 ? (int)value : null },
            };
        }

        return overrides;
    }

    readonly record struct Tail(int? Ethnicity);

    readonly record struct Override(int? HairColour, int? HairLength, int? SkinTone, long? Flags, int? Ethnicity);

    readonly record struct AppearanceBlock(byte FirstLanguage, byte Ethnicity, byte HairColourGroup, byte HairLength, byte SkinTone, byte FacialHairLength, byte FacialHairColour, byte FaceDetail, byte EyeColour)
    {
        /// <summary>
        /// A block counts as unrolled only when all three facial bytes are zero and the eye colour
        /// is 3.
        /// </summary>
        public bool IsRolled => FacialHairLength != 0 || FacialHairColour != 0 || FaceDetail != 0 || EyeColour != 3;
    }
}
