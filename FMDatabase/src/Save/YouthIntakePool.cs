namespace FMDatabase.Save;

using System.Buffers.Binary;

/// <summary>
/// The player's youth intake pool (<c>regeneration_manager</c>). The section's
/// decompressed bytes hold the candidates as a run of records, each
/// <see cref="Stride"/> bytes after the one before.
///
/// One record, relative to its anchor:
/// FirstNameId @ +0 and SurnameId @ +4 (little-endian u32), Nation @ -8 (one byte),
/// Positions @ -89 (15 bytes), Attributes @ -74 (54 bytes),
/// CurrentAbility @ +23, PotentialAbility @ +25. IsRecord confirms a record
/// from all of these fields together.
/// </summary>
public static class YouthIntakePool
{
    public const string Section = "regeneration_manager";

    /// <summary>The 160-byte stride between consecutive candidate records.</summary>
    public const int Stride = 160;

    /// <summary>How many candidates the intake is expected to carry.</summary>
    public const int ExpectedCandidates = 16;

    /// <summary>Negative anchor offset of the 15-position profile (byte = value).</summary>
    public const int PositionsAt = -89;

    /// <summary>Negative anchor offset of the 54-attribute profile.</summary>
    public const int AttributesAt = -74;

    /// <summary>Negative anchor offset of the nation code (one byte).</summary>
    public const int NationAt = -8;

    /// <summary>Anchor offset of the current ability, scale 1-200.</summary>
    public const int CurrentAbilityAt = 23;

    /// <summary>Anchor offset of the potential ability, scale 1-200.</summary>
    public const int PotentialAbilityAt = 25;

    public const int PositionCount = 15;
    public const int AttributeCount = 54;

    /// <summary>Shortest run of records accepted as the pool.</summary>
    private const int MinimumRun = 8;

    /// <summary>Bytes a record needs from its anchor onwards.</summary>
    private const int RecordHeadBytes = 26;

    /// <summary>Highest value a position rating may hold.</summary>
    private const int MaximumPositionValue = 20;

    /// <summary>Fewest non-zero attributes a record must carry.</summary>
    private const int MinimumPositiveAttributes = 30;

    /// <summary>Exclusive upper bound of a name id.</summary>
    private const uint MaximumNameId = 4000000;

    /// <summary>
    /// The player's prospect pool, via the section directory. An absent section
    /// yields the empty list.
    /// </summary>
    public static IReadOnlyList<YouthPoolCandidate> ReadFromSave(string savePath)
    {
        var section = ExtractSection(savePath);
        return section is null ? Array.Empty<YouthPoolCandidate>() : Read(section);
    }

    /// <summary>Decompressed bytes of the regeneration_manager section, or null when the save lacks it.</summary>
    public static byte[]? ExtractSection(string savePath)
    {
        // The section is found by a prefix match, and the first matching entry in directory order
        // wins.
        var sec = SaveSectionWriter.ParseDirectory(SaveSectionWriter.ReadDirectoryBlob(savePath)).Entries
            .FirstOrDefault(e => e.Name.StartsWith(Section, StringComparison.Ordinal));
        if (sec is null) return null;
        using var file = new FileStream(savePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // The zstd stream is read from 26 bytes past the directory's offset, and only
        // CompressedLength bytes from that point are decompressed.
        using var sub = new SubStream(file, sec.CompressedOffset + 26, sec.CompressedLength);
        using var zstd = new ZstdSharp.DecompressionStream(sub);
        using var ms = new MemoryStream();
        zstd.CopyTo(ms, 1 << 20);
        return ms.ToArray();
    }

    /// <summary>
    /// All candidates in a plain-decompressed section. Anchors are the offsets
    /// that pass <see cref="IsRecord"/>; the longest run of records exactly one
    /// Stride apart is returned in offset order when it holds at least
    /// <see cref="MinimumRun"/> records. Zero candidates otherwise.
    /// </summary>
    public static IReadOnlyList<YouthPoolCandidate> Read(byte[] section)
    {
        ArgumentNullException.ThrowIfNull(section);

        var anchors = new List<int>();
        // Every byte offset is tried, not just multiples of Stride. Starting at 89 keeps the
        // position profile at or after byte 0, and the end bound leaves room through the
        // potential-ability byte at +25.
        for (int anchor = -PositionsAt; anchor + RecordHeadBytes <= section.Length; anchor++)
        {
            if (IsRecord(section, anchor))
                anchors.Add(anchor);
        }

        (int First, int Count) best = (-1, 0);
        int runStart = 0;
        for (int i = 1; i <= anchors.Count; i++)
        {
            // The i == anchors.Count case closes the final run, which would otherwise never be
            // measured. For example, anchors 100, 260, 420 and 700 give a run of three followed by
            // a run of one.
            if (i >= anchors.Count || anchors[i] - anchors[i - 1] != Stride)
            {
                // The comparison is strict, so when two runs tie for longest the earlier one is
                // kept.
                if (i - runStart > best.Count)
                    best = (runStart, i - runStart);
                runStart = i;
            }
        }
        // Stray matches that fall outside the longest run are dropped. A run shorter than eight
        // yields nothing, even when that run is made of valid records.
        if (best.Count < MinimumRun) return Array.Empty<YouthPoolCandidate>();

        var candidates = new List<YouthPoolCandidate>(best.Count);
        for (int i = 0; i < best.Count; i++)
            candidates.Add(Decode(section, i, anchors[best.First + i]));
        return candidates;
    }

    private static YouthPoolCandidate Decode(byte[] section, int index, int anchor)
    {
        var positions = new int[PositionCount];
        for (int i = 0; i < positions.Length; i++)
            positions[i] = section[anchor + PositionsAt + i];

        var attributes = new int[AttributeCount];
        for (int i = 0; i < attributes.Length; i++)
            attributes[i] = section[anchor + AttributesAt + i];

        // For an anchor of 200, the positions occupy bytes 111-125 and the attributes 126-179, so
        // the two profiles are contiguous. The nation code is at 192, the name ids at 200-207,
        // current ability at 223 and potential ability at 225.
        return new(
            Index: index,
            Anchor: anchor,
            FirstNameId: BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(anchor)),
            SurnameId: BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(anchor + 4)),
            NationCode: section[anchor + NationAt],
            Positions: positions,
            Attributes: attributes,
            CurrentAbility: section[anchor + CurrentAbilityAt],
            PotentialAbility: section[anchor + PotentialAbilityAt]);
    }

    /// <summary>
    /// True when the bytes describe one intake record at <paramref name="anchor"/>:
    /// every position rating in 1-20, every attribute at most 100 with at least 30
    /// of them non-zero, current and potential ability in 1-200 with the potential
    /// not below the current, and both name ids in 1-3,999,999.
    /// </summary>
    public static bool IsRecord(byte[] section, int anchor)
    {
        ArgumentNullException.ThrowIfNull(section);
        // This bounds check lets callers probe any anchor without an out-of-range exception. Every
        // later read falls between anchor-89 and anchor+25.
        if (anchor + PositionsAt < 0 || anchor + RecordHeadBytes > section.Length)
            return false;

        for (int i = 0; i < PositionCount; i++)
        {
            byte v = section[anchor + PositionsAt + i];
            if (v < 1 || v > MaximumPositionValue)
                return false;
        }
        int maxima = 0;
        for (int i = 0; i < AttributeCount; i++)
        {
            byte v = section[anchor + AttributesAt + i];
            if (v > 100) return false;
            // Zero is an allowed attribute value, but at least 30 of the 54 attributes must be
            // non-zero.
            if (v > 0) maxima++;
        }
        if (maxima < MinimumPositiveAttributes) return false;

        byte ca = section[anchor + CurrentAbilityAt];
        byte pa = section[anchor + PotentialAbilityAt];
        // Potential may equal current ability but must never be lower than it.
        if (ca < 1 || ca > 200 || pa < 1 || pa > 200 || pa < ca) return false;

        uint first = BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(anchor));
        uint second = BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(anchor + 4));
        return first > 0 && first < MaximumNameId
            && second > 0 && second < MaximumNameId;
    }
}

/// <summary>
/// One candidate of the player's intake pool. Index is the record's position in
/// the offset-ordered run; Anchor is the record's offset in the section.
/// </summary>
public sealed record YouthPoolCandidate(
    int Index,
    int Anchor,
    uint FirstNameId,
    uint SurnameId,
    int NationCode,
    IReadOnlyList<int> Positions,
    IReadOnlyList<int> Attributes,
    int CurrentAbility,
    int PotentialAbility);
