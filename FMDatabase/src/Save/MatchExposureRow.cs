namespace FMDatabase.Save;

/// <summary>A row from the import's MatchExposures tables.</summary>
public readonly record struct MatchExposureRow(
    uint UniqueId,
    int Area,
    int Setting,
    int Value,
    System.DateOnly? LastUpdate);

/// <summary>One bucket row read from the block.</summary>
public readonly record struct SettingExposure(int Setting, int Value);

/// <summary>One shape row read from the block.</summary>
public sealed record ShapeExposure(ushort Key, byte[] Detail, int Value)
{
    /// <summary>Key bit 13 (0x2000) set: the picture was taken off the ball.</summary>
    public bool OutOfPossession => (Key & 0x2000) != 0;

    /// <summary>The subject's role code, bits 6-12 sign-extended from seven bits.</summary>
    public int RoleCode => SignExtend((Key >> 6) & 0x7F, 7);

    /// <summary>The subject's position code, bits 0-5 sign-extended from six bits.</summary>
    public int PositionCode => SignExtend(Key & 0x3F, 6);

    /// <summary>
    /// Values at or above half the range wrap negative: for seven bits, 127 gives -1 and 64 gives
    /// -64; 63 stays 63.
    /// </summary>
    static int SignExtend(int value, int bits)
        => value < (1 << (bits - 1)) ? value : value - (1 << bits);
}
