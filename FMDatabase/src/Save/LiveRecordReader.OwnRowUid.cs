using System.Buffers.Binary;

namespace FMDatabase.Save;

public static partial class LiveRecordReader
{
    /// <summary>
    /// The uid of the record's own row header inside its block: a header word
    /// (<see cref="IsOwnRowHeader"/>), the record's 1-based row, then the uid twice, the shape
    /// of a person-index row. The block runs from the cluster to the next record, or at most
    /// <see cref="InternationalHardCap"/> bytes. Null when the block holds no such header.
    /// </summary>
    private static uint? OwnRowUid(MappedFile save, uint recIndex, long cluster, long? nextRecordStart)
    {
        if (recIndex == uint.MaxValue)
            return null;

        long end = Math.Min(nextRecordStart ?? long.MaxValue, Math.Min(cluster + InternationalHardCap, save.Length - 12));
        if (end <= cluster + 4)
            return null;

        Span<byte> row = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(row, recIndex + 1);
        ReadOnlySpan<byte> block = save.Slice(cluster, (int)(end - cluster));
        for (int from = 4; from < block.Length;)
        {
            int hit = block[from..].IndexOf(row);
            if (hit < 0)
                return null;
            long at = cluster + from + hit;
            from += hit + 1;
            uint uid = save.U32(at + 4);
            if (IsOwnRowHeader(save.U32(at - 4)) && IsPersonUid(uid) && save.U32(at + 8) == uid)
                return uid;
        }

        return null;
    }
}
