namespace FMDatabase;

/// <summary>
/// The player record's 64-bit trait mask.
///
/// It is located as the eight bytes ending where the name block begins,
/// and accepted only where a plausible date ordinal sits thirteen bytes
/// before that.
/// </summary>
public static class TraitMask
{
    /// <summary>The mask's size.</summary>
    public const int Bytes = 8;

    public const int BitCount = Bytes * 8;

    /// <summary>The mask in front of a block, or null where no plausible
    /// date ordinal precedes it.</summary>
    public static byte[]? Read(MappedFile data, in NameBlock block)
    {
        var foot = block.NameBlockStart;
        if (foot < 13)
            return null;

        // Both halves of the packed ordinal are range-checked: the year in
        // the high sixteen bits, the day of the year in the low sixteen.
        var packed = data.U32(foot - 13);
        var year = packed >> 16;
        var day = packed & 0xFFFF;

        if (year is < 1900 or > 2030 || day is < 1 or > 366)
            return null;

        return data.Slice(foot - Bytes, Bytes).ToArray();
    }

    /// <summary>Set bit indices, ascending.</summary>
    public static IReadOnlyList<int> Bits(byte[]? mask)
    {
        if (mask is null)
            return [];

        var set = new List<int>(Bytes / 2);
        for (var bit = 0; bit < mask.Length * 8; bit++)
            if ((mask[bit / 8] >> (bit % 8) & 1) != 0)
                set.Add(bit);
        return set;
    }

    public static int PopCount(byte[]? mask)
    {
        if (mask is null)
            return 0;

        var count = 0;
        foreach (var value in mask)
            count += System.Numerics.BitOperations.PopCount(value);
        return count;
    }
}
