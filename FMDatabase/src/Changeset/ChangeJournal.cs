using System.Buffers.Binary;

namespace FMDatabase.Changeset;

/// <summary>Reads the live-changed journal and pulls the edits back out.</summary>
public static partial class ChangeJournal
{
    private const string DataTypeTag = "dtty";

    private const string UniqueIdTag = "duni";

    private const string PropertyTag = "prty";

    private const string NewValueTag = "nwvl";

    private const string VersionTag = "vers";

    private const string AppliedTag = "UpAC";

    /// <summary>A record's lead byte, its kind and a count of six fields.</summary>
    private static ReadOnlySpan<byte> RecordPrefix => [1, 10, 6, 0, 0, 0];

    /// <summary>
    /// Keep this at least the size of any single record: slices start at this length, and a record
    /// may run on past its slice's end.
    /// </summary>
    private const int LongestRecord = 1_048_576;

    /// <summary>
    /// Below 16 MiB of scan (16,777,216 bytes) the whole range is read on the calling thread.
    /// </summary>
    private const int ParallelFrom = 1 << 24;

    private const int SliceLength = LongestRecord;

    public static IEnumerable<ChangeRecord> Read(ReadOnlyMemory<byte> save, Func<ChangeRecord, bool>? keep = null)
        => Read(save, save.Length, keep);

    /// <summary>
    /// Every record in the changeset, reading the live-changed array through one window at a
    /// time.
    /// </summary>
    public static IEnumerable<ChangeRecord> Read(
        MappedFile save, Func<ChangeRecord, bool>? keep = null)
        => Read(save, keep, mayKeep: null);

    private static IEnumerable<ChangeRecord> Read(
        MappedFile save, Func<ChangeRecord, bool>? keep, Func<uint, uint, bool>? mayKeep)
    {
        // Windows are read one after another, so records still come out in file order.
        foreach (var window in save.Windows(SliceLength))
            foreach (var record in Read(window.Bytes, window.ScanLength, keep, mayKeep))
                yield return record;
    }

    private static IEnumerable<ChangeRecord> Read(
        ReadOnlyMemory<byte> save, int scanLength, Func<ChangeRecord, bool>? keep,
        Func<uint, uint, bool>? mayKeep = null)
    {
        // Small scans are read on the calling thread; larger ones are cut into slices read in parallel.
        if (scanLength < ParallelFrom)
        {
            foreach (var record in ReadSlice(save, 0, scanLength, keep, mayKeep))
                yield return record;
            yield break;
        }

        // A slice is at least 1 MiB, and there are at most ProcessorCount × 64 slices. Example: 8
        // processors and a 1 GiB scan give 1,073,741,824 / 512 + 1 = 2,097,153 bytes per slice,
        // which makes 512 slices.
        var sliceLength = Math.Max(SliceLength, scanLength / (Environment.ProcessorCount * 64) + 1);
        // Ceiling division, so the last slice may be short.
        var slices = (scanLength + sliceLength - 1) / sliceLength;

        // Each wave's results are yielded before the next wave is read, so no more than one
        // wave of slices is held at a time.
        var wave = Math.Max(1, Environment.ProcessorCount);
        for (var first = 0; first < slices; first += wave)
        {
            var count = Math.Min(wave, slices - first);
            var results = new List<ChangeRecord>[count];
            // Parallel.For returns only after every slice in the wave is done, so the captured
            // first does not change under it.
            Parallel.For(0, count, w =>
            {
                var from = (first + w) * sliceLength;
                results[w] = ReadSlice(save, from, Math.Min(from + sliceLength, scanLength), keep,
                    mayKeep);
            });
            // Parts are yielded in slice order, so the overall output is in file order. ReadNames
            // depends on this for its latest-edit-wins rule.
            foreach (var part in results)
                foreach (var record in part)
                    yield return record;
        }
    }

    private static List<ChangeRecord> ReadSlice(
        ReadOnlyMemory<byte> save, int from, int to, Func<ChangeRecord, bool>? keep,
        Func<uint, uint, bool>? mayKeep)
    {
        var found = new List<ChangeRecord>();
        var position = from;
        while (position < to)
        {
            // The search runs prefix length minus one bytes past to. That finds a prefix
            // straddling the boundary, yet any hit still starts before to. Every start therefore
            // belongs to exactly one slice.
            var start = NextRecordStart(save, position, Math.Min(save.Length, to + RecordPrefix.Length - 1));
            if (start < 0)
                break;
            // Only the prefix is stepped over, not the whole record, so a matching run inside a
            // record's value is also tried as a record.
            position = start + RecordPrefix.Length;

            // When a prefilter is given, records it rejects are skipped from their leading
            // fields rather than built.
            if (mayKeep is not null &&
                TrySkim(save.Span, start, out var dataType, out var unique) &&
                !mayKeep(dataType, unique))
                continue;

            ChangeRecord? built;
            try
            {
                // The reader spans the whole save, not just the slice, so a record that starts
                // before to can be read to its end.
                built = TryBuild(new TypedValueReader(save) { Position = start }.Read());
            }
            catch (InvalidDataException)
            {
                // A byte run that matches the framing but not an entry (a clipped save, a value
                // run whose lengths disagree) is skipped, not fatal: one record is not the
                // whole journal.
                continue;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Raised when a tag or count read runs past the buffer, or when a corrupt count
                // gives a negative capacity; skipped like the case above.
                continue;
            }

            if (built is null)
                continue;
            if (keep is not null && !keep(built))
                continue;
            found.Add(built);
        }
        return found;
    }

    /// <summary>
    /// The latest name on record for each person, keyed by unique identifier. Edits are folded
    /// in order, so the latest edit per property wins; a record whose identifier is not settled,
    /// or whose name is blank, is skipped.
    /// </summary>
    public static Dictionary<uint, (string? First, string? Second, string? CommonName)> ReadNames(ReadOnlyMemory<byte> save)
        => ReadNames(ReadPeople(save, r => r.Property is "Pfna" or "Psna" or "Pcna"));

    public static Dictionary<uint, (string? First, string? Second, string? CommonName)> ReadNames(MappedFile save)
        => ReadNames(ReadPeople(save, r => r.Property is "Pfna" or "Psna" or "Pcna"));

    public static Dictionary<uint, (string? First, string? Second, string? CommonName)> ReadNames(
        IEnumerable<ChangeRecord> records)
    {
        var names = new Dictionary<uint, (string? First, string? Second, string? CommonName)>();
        foreach (var record in records)
        {
            // Records whose identifier halves differ are left out.
            if (record.NewValue.Kind != TypedValueKind.String || !record.UniqueIdSettled)
                continue;
            var value = record.NewValue.Text;
            if (string.IsNullOrWhiteSpace(value))
                continue;

            // A missing key leaves current as a tuple of three nulls.
            names.TryGetValue(record.UniqueId, out var current);
            var next = record.Property switch
            {
                "Pfna" => current with { First = value },
                "Psna" => current with { Second = value },
                "Pcna" => current with { CommonName = value },
                _ => current,
            };
            // An unknown property on a person not seen yet adds no entry.
            if (next.First is not null || next.Second is not null || next.CommonName is not null)
                names[record.UniqueId] = next;
        }
        return names;
    }

    /// <summary>
    /// Person edits to the named four-character properties. Records whose leading fields name
    /// another data type or property are skipped before their value is read.
    /// </summary>
    public static IEnumerable<ChangeRecord> ReadPeople(MappedFile save, IReadOnlySet<string> properties)
    {
        // This method is not an iterator, so these checks run at the call, not on first
        // enumeration.
        ArgumentNullException.ThrowIfNull(properties);

        var codes = new HashSet<uint>();
        foreach (var property in properties)
        {
            if (property.Length != 4)
                throw new ArgumentException(
                    $"'{property}' is not a four-character property code.", nameof(properties));
            // The code is packed the same way the skim reads a property's raw four bytes, so the
            // two compare as numbers.
            codes.Add(TagValue(property));
        }

        // keep rechecks data type and property because records whose skim fails reach it
        // unfiltered.
        return Read(
            save,
            record => record.IsPerson && properties.Contains(record.Property),
            mayKeep: (dataType, property) => dataType == ChangeRecord.PersonDataType && codes.Contains(property));
    }

    public static IEnumerable<ChangeRecord> ReadPeople(
        ReadOnlyMemory<byte> save, Func<ChangeRecord, bool>? keep = null)
        => Read(save, record => record.IsPerson && (keep is null || keep(record)));

    /// <summary>The same, reading through the mapped file one window at a time.</summary>
    public static IEnumerable<ChangeRecord> ReadPeople(
        MappedFile save, Func<ChangeRecord, bool>? keep = null)
        => Read(save, record => record.IsPerson && (keep is null || keep(record)));

    /// <summary>
    /// A record's data type and property, read from its leading fields without building the
    /// value. The fields are expected in a fixed order; any mismatch returns false.
    /// </summary>
    private static bool TrySkim(
        ReadOnlySpan<byte> save, int start, out uint dataType, out uint property)
    {
        // Both outputs are zero whenever this returns false.
        dataType = property = 0;
        var at = start + RecordPrefix.Length;
        // Only the order dtty, duni, prty is recognised; any other order fails the skim.
        if (!TrySkimField(save, ref at, DataTypeValue, out _, out var typeNumber) ||
            !TrySkimField(save, ref at, UniqueIdValue, out _, out _) ||
            !TrySkimField(save, ref at, PropertyValue, out var kind, out var name))
            return false;

        dataType = (uint)typeNumber;
        // Property names are four-byte raw values, tagged 0x01 or 0x02.
        property = kind is TypedValueKind.Raw4Alt or TypedValueKind.Raw4
            ? (uint)name : 0;
        return true;
    }

    private static bool TrySkimField(
        ReadOnlySpan<byte> save, ref int at, uint tag, out TypedValueKind kind, out ulong number)
    {
        kind = TypedValueKind.None;
        number = 0;
        // Each field is a four-byte tag, a lead byte of 1, a kind byte, and then the body.
        if (at < 0 || at + 6 > save.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(save[at..]) != tag ||
            save[at + 4] != 1)
            return false;

        kind = (TypedValueKind)save[at + 5];
        var length = kind switch
        {
            TypedValueKind.None => 0,
            TypedValueKind.Flag or TypedValueKind.UInt8 or TypedValueKind.NullId => 1,
            TypedValueKind.UInt16 => 2,
            TypedValueKind.Raw4Alt or TypedValueKind.Raw4 or TypedValueKind.ColourNew or TypedValueKind.Colour
                or TypedValueKind.Single or TypedValueKind.PackedDate => 4,
            TypedValueKind.Double or TypedValueKind.EntityId or TypedValueKind.UInt64 => 8,
            _ => -1,
        };
        // String, record and list kinds have no fixed width, so they fail the skim.
        if (length < 0 || at + 6 + length > save.Length)
            return false;
        for (var i = 0; i < length; i++)
            number |= (ulong)save[at + 6 + i] << (8 * i);
        at += 6 + length;
        return true;
    }

    /// <summary>A four-character record field key, as the tag it is written under.</summary>
    private static uint TagValue(string code)
        => (uint)code[0] << 24 | (uint)code[1] << 16 | (uint)code[2] << 8 | code[3];

    /// <summary>
    /// The next occurrence of the record prefix in the range, or -1 when there is none.
    /// </summary>
    private static int NextRecordStart(ReadOnlyMemory<byte> save, int from, int end)
    {
        var segment = save.Span[from..end];
        var hit = segment.IndexOf(RecordPrefix);
        return hit < 0 ? -1 : from + hit;
    }

    /// <summary>
    /// Reading the file's four tag bytes little-endian gives the same number as TagValue of the key
    /// that ReadTag returns, since both reverse the byte order.
    /// </summary>
    private static readonly uint DataTypeValue = TagValue("dtty");

    private static readonly uint UniqueIdValue = TagValue("duni");

    private static readonly uint PropertyValue = TagValue("prty");

    private static ChangeRecord? TryBuild(TypedValue value)
    {
        if (value.Kind != TypedValueKind.Record || value.Fields is null)
            return null;

        var fields = value.Fields;
        // duni, prty and nwvl are required. dtty, vers and UpAC are optional and default to 0 or
        // false.
        if (!fields.TryGetValue(UniqueIdTag, out var unique) ||
            !fields.TryGetValue(PropertyTag, out var name) ||
            !fields.TryGetValue(NewValueTag, out var change))
            return null;

        fields.TryGetValue(DataTypeTag, out var type);
        fields.TryGetValue(VersionTag, out var version);
        fields.TryGetValue(AppliedTag, out var applied);

        var code = PropertyCode(name);
        if (code is null)
            return null;

        // Only the low half becomes the identifier; whether the two halves agree is carried as
        // UniqueIdSettled.
        return new ChangeRecord(
            (uint)(type?.Number ?? 0),
            unique.Low,
            unique.HalvesAgree,
            code,
            change,
            (uint)(version?.Number ?? 0),
            (applied?.Number ?? 0) != 0);
    }
}
