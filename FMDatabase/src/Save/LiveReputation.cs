using System.Buffers.Binary;

namespace FMDatabase.Save;

// The three reputation figures of a record: home, current and world. Each is a little-endian ushort, stored
// back to back around the record's offset.
public static class LiveReputation
{
    public const int HomeOffset = -2;
    public const int CurrentOffset = 0;
    public const int WorldOffset = 2;
    /// <summary>
    /// The block starts two bytes before the record's offset, so Home sits at 0, Current at 2 and
    /// World at 4 within it.
    /// </summary>
    public const int BlockOffset = HomeOffset;
    public const int BlockLength = 3 * sizeof(ushort);
    public const int Max = 12000;
    // Current is never below this; Home and World may read zero.
    public const int MinCurrent = 1;

    public static Reputations Read(LiveRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return new Reputations(record.HomeReputation, record.CurrentReputation, record.WorldReputation);
    }

    // Brings each figure back into range.
    public static Reputations Clamp(Reputations values) => new(
        Math.Clamp(values.Home, 0, Max),
        Math.Clamp(values.Current, MinCurrent, Max),
        Math.Clamp(values.World, 0, Max));

    // One edit, six bytes. Nothing, when there is nothing to do; the range is brought in first, so a figure
    // written is the one kept.
    public static SaveByteEdit? Edit(long sectionOffset, Reputations current, Reputations values, string what)
    {
        Reputations wanted = Clamp(values);
        // This comparison runs after clamping, so out-of-range figures that clamp back to the
        // stored ones give no edit.
        if (wanted == current)
        {
            return null;
        }
        byte[] block = new byte[BlockLength];
        Write(block, 0, wanted.Home);
        Write(block, sizeof(ushort), wanted.Current);
        Write(block, 2 * sizeof(ushort), wanted.World);
        return new SaveByteEdit(sectionOffset + BlockOffset, block, what);
    }

    // Every figure at or below a cap. Nothing, when all three are already at or under it.
    public static SaveByteEdit? ClampTo(LiveRecord record, int cap, string what)
    {
        ArgumentNullException.ThrowIfNull(record);
        Reputations current = Read(record);
        // This only lowers the figures, and Edit clamps again, so a cap of 0 still leaves Current
        // at 1.
        Reputations clamped = new(Math.Min(current.Home, cap), Math.Min(current.Current, cap), Math.Min(current.World, cap));
        return Edit(record.Offset, current, clamped, what);
    }

    private static void Write(byte[] target, int at, int value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(target.AsSpan(at), (ushort)value);
}
