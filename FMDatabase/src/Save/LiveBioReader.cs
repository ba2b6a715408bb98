using System.Runtime.CompilerServices;

namespace FMDatabase.Save;

/// <summary>
/// The public projection over a bio record's located <c>NameBlock</c>.
/// The anchor is the first valid <c>NameBlock</c> inside the search window
/// whose following bytes decode as a bio.
/// </summary>
public static class LiveBioReader
{
    /// <summary>
    /// Offsets past the record start where the name block search begins and, without a successor,
    /// ends.
    /// </summary>
    public const int WindowLow = 100;
    public const int WindowHigh = 2500;
    /// <summary>
    /// Measured from the record start, not from the bio start like the nation and personality
    /// offsets.
    /// </summary>
    public const int HeightOffset = 125;
    /// <summary>
    /// The moved-to-nation date sits this many bytes before the name block; it is skipped when the
    /// block starts closer to the file start, so the offset never goes negative.
    /// </summary>
    public const int MovedToNationBack = 34;

    private const int MinHeightCm = 120;
    private const int MaxHeightCm = 230;
    public const int WindowCeiling = 8192;

    public static LiveBio? Read(MappedFile save, NameTables names, LiveRecord record,
        PersonRecordLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(names);
            layout ??= PersonRecordLayout.Fm26;
        // With a successor 3000 bytes on, the window ends at 2981, leaving 19 bytes for a name
        // header; with one 1000 bytes on, it is still raised to 2500.
        var anchor = FindNameBlock(save, names, record.Offset, SearchHigh(record), layout);
        // No name block followed by a decodable bio in the window means no bio at all.
        if (anchor is not var (nb, bioStart)) return null;

        var dateOfBirth = FmDate.Decode(save.U32(bioStart), minYear: 1900, maxYear: 2100);
        ushort height = save.U16(record.Offset + HeightOffset);
        var traits = TraitMask.Read(save, in nb);
        uint nation = NationCodeAt(save, bioStart, layout);
        // A height outside 120..230 cm becomes 0 rather than rejecting the whole bio.
        return new LiveBio(nb, bioStart, dateOfBirth, height >= MinHeightCm && height <= MaxHeightCm ? height : 0,
            traits, nation, ReadPersonality(save, bioStart, layout),
            nb.NameBlockStart >= MovedToNationBack
                ? FmDate.Decode(save.U32(nb.NameBlockStart - MovedToNationBack), minYear: 1900, maxYear: 2100)
                : null);
    }

    /// <summary>The eight personality attributes at the layout's adaptability
    /// offset from the bio start, each inside FM's 0..20 range; anything else
    /// reads as "not found".</summary>
    static byte[]? ReadPersonality(MappedFile save, long bioStart, PersonRecordLayout layout)
    {
        int at = layout.BioAdaptability;
        if (bioStart + at + 8 > save.Length) return null;
        var value = new byte[8];
        for (int i = 0; i < 8; i++)
        {
            byte b = save[bioStart + at + i];
            // One byte above 20 rejects all eight, so a partial personality is never returned.
            if (b > 20) return null;
            value[i] = b;
        }
        return value;
    }

    /// <summary>Accepts a candidate only when the bytes where the bio must sit
    /// decode: a legal date and personality inside FM's 0..20 range.</summary>
    static bool BioDecodes(MappedFile save, long bioStart, PersonRecordLayout layout) =>
        bioStart + 4 <= save.Length
        && FmDate.Decode(save.U32(bioStart), minYear: 1900, maxYear: 2100) is not null
        && ReadPersonality(save, bioStart, layout) is not null;

    /// <summary>The bio's nationality code at BioNationCode from the bio start;
    /// 0 when it lies past the end or its high half is not zero.</summary>
    public static uint NationCodeAt(MappedFile save, long bioStart, PersonRecordLayout layout)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(layout);
        long at = bioStart + layout.BioNationCode;
        // Bytes two and three of the slot must be zero, otherwise the slot reads as no nation.
        return at + 4 <= save.Length && save.U16(at + 2) == 0 ? save.U32(at) : 0u;
    }

    /// <summary>The end of the search window: up to a captured successor,
    /// clamped between WindowHigh and WindowCeiling; WindowHigh when there is
    /// no successor.</summary>
    static int SearchHigh(LiveRecord record) => record.NextRecordStart is { } next
        ? (int)Math.Clamp(next - record.Offset - 19, WindowHigh, WindowCeiling)
        : WindowHigh;

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static (NameBlock Block, long BioStart)? FindNameBlock(MappedFile save, NameTables names, long cluster, int high,
        PersonRecordLayout layout)
    {
        for (int i = WindowLow; i <= high; i++)
        {
            long a = cluster + i;
            if (a + 19 > save.Length) break;
            // Header layout: first-name handle at 0, surname handle at 5, known-as handle at 10,
            // each followed by a zero byte, then the name length at 15 and the name bytes from 19.
            if (save[a + 4] != 0 || save[a + 9] != 0 || save[a + 14] != 0) continue;
            uint nameLength = save.U32(a + 15);
            // A name longer than 64 bytes, or one running past the file end, rejects the
            // candidate.
            if (nameLength > 64 || a + 19 + nameLength > save.Length) continue;
            uint firstNameHandle = save.U32(a);
            uint surnameHandle = save.U32(a + 5);
            if (names.FirstName(firstNameHandle) is null || names.Surname(surnameHandle) is null) continue;
            // The known-as slot is either the canonical no-known-as sentinel,
            // or a handle that resolves for this first name.
            uint knownAs = save.U32(a + 10);
            if (knownAs != 0xFFFF_FFFF && names.KnownAs(knownAs, firstNameHandle) is null) continue;
            long at = a + 19 + (int)nameLength;
            // The bio check runs before ReadPlain, so only candidates followed by a decodable date
            // and personality are parsed in full.
            if (!BioDecodes(save, at, layout)) continue;
            // A candidate that ReadPlain rejects does not end the scan; the next offset is tried.
            if (NameBlock.ReadPlain(save, at) is { } nb) return (nb, at);
        }
        return null;
    }
}
