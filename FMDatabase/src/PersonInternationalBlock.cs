namespace FMDatabase;

/// <summary>
/// A person's international caps and goals, and the contract type that follows them. The block
/// is found by searching between the technical section and the record's UID slot.
/// </summary>
public static class PersonInternationalBlock
{
    /// <summary>
    /// The three 0xFF bytes that open the block; Locate checks them at the candidate start.
    /// </summary>
    private static ReadOnlySpan<byte> Prefix => [0xFF, 0xFF, 0xFF];

    /// <summary>
    /// The fixed part of each tail. A built tail adds the layout's count of 0xFF bytes and then two
    /// zero bytes: 37 + 6 + 2 = 45 bytes for FM26.
    /// </summary>
    private static ReadOnlySpan<byte> TailHead =>
    [
        0x00, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0x03, 0x00, 0x00, 0x00, 0x01,
        0xFF, 0xFF, 0x00, 0x00, 0x03, 0x01,
        0xFF, 0xFF, 0x00, 0x00, 0x03, 0x01,
        0xFF, 0xFF, 0x00, 0x00, 0x03, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5A, 0x00,
    ];

    // Where the matched tail begins, relative to the start of the 0xFFFFFF that opens the block.
    private const int TailOffset = 11;

    /// <summary>
    /// Caps or goals above this mean the match was not a real block, so Read returns null.
    /// </summary>
    private const int PlausibleCaps = 400;

    // One tail per count of trailing 0xFF bytes, built once.
    private static readonly byte[][] Tails = BuildTails(8);

    private static byte[][] BuildTails(int maxFfs)
    {
        // Entries 0 to maxFfs are indexed by InternationalTrailingFfs. A layout with more than 8
        // trailing 0xFF bytes has no entry here.
        var tails = new byte[maxFfs + 1][];
        for (var n = 0; n <= maxFfs; n++)
        {
            // The last two bytes are never written, so every tail ends in two zero bytes.
            var tail = new byte[TailHead.Length + n + 2];
            TailHead.CopyTo(tail);
            tail.AsSpan(TailHead.Length, n).Fill(0xFF);
            tails[n] = tail;
        }
        return tails;
    }

    /// <summary>
    /// All three field offsets are measured from the block's start. For FM26 (6 trailing 0xFF) caps
    /// sit at +64, goals at +66 and the contract type at +86.
    /// </summary>
    private static int ConstantLength(PersonRecordLayout layout) =>
        50 + layout.InternationalTrailingFfs;

    private static int CapsOffset(PersonRecordLayout layout) => ConstantLength(layout) + 8;

    private static int GoalsOffset(PersonRecordLayout layout) => ConstantLength(layout) + 10;

    private static int ContractTypeOffset(PersonRecordLayout layout) => ConstantLength(layout) + 30;

    /// <summary>
    /// The caps, goals and contract type of the block. Null when the block is not found, does not
    /// fit before the UID slot, or its counts are implausible.
    /// </summary>
    public static PersonInternationalRecord? Read(
        MappedFile data, int technicalStart, int uidSlotOffset, PersonRecordLayout? layout = null)
    {
        System.ArgumentNullException.ThrowIfNull(data);
        layout ??= PersonRecordLayout.Fm26;
        // The search window runs from the technical section up to the UID slot, so it must be
        // non-empty and lie inside the file.
        if (technicalStart < 0 || uidSlotOffset <= technicalStart || uidSlotOffset > data.Length)
        {
            return null;
        }

        // The result is relative to technicalStart, or -1 when no block is found.
        var o = Locate(data.Span[technicalStart..uidSlotOffset], layout);
        if (o < 0)
        {
            return null;
        }

        var tail = technicalStart + o;
        // The contract type byte is the farthest read, so this check also keeps caps and goals
        // before the UID slot. A byte landing exactly on the slot is rejected.
        if (tail + ContractTypeOffset(layout) >= uidSlotOffset)
        {
            return null;
        }

        var caps = data.U16(tail + CapsOffset(layout));
        var goals = data.U16(tail + GoalsOffset(layout));
        if (caps > PlausibleCaps || goals > PlausibleCaps)
        {
            return null;
        }

        // A contract type that is not known reads as null.
        var type = data[tail + ContractTypeOffset(layout)];
        // An unknown contract type does not discard the caps and goals; only the type becomes
        // null.
        return new(caps, goals, ContractType.IsKnown(type) ? type : null);
    }

    private static int Locate(ReadOnlySpan<byte> record, PersonRecordLayout layout)
    {
        var tail = Tails[layout.InternationalTrailingFfs];
        var constant = ConstantLength(layout);

        // Each search resumes one byte past the last match, so overlapping candidates are still
        // tried. The loop ends only when IndexOf finds nothing more.
        for (var from = 0; ;)
        {
            var found = record[from..].IndexOf(tail);
            if (found < 0)
            {
                return -1;
            }

            var marker = from + found;
            from = marker + 1;
            // A match closer than TailOffset bytes to the window start has no room for the
            // 0xFFFFFF head and is skipped.
            var start = marker - TailOffset;
            if (start < 0 || start + constant > record.Length)
            {
                continue;
            }

            // The head of the block: 0xFFFFFF, then the same four bytes twice.
            if (record[start..].StartsWith(Prefix) &&
                record.Slice(start + 3, 4).SequenceEqual(record.Slice(start + 7, 4)))
            {
                return start;
            }
        }
    }
}
