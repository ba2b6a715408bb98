namespace FMDatabase.Save;

/// <summary>
/// A save container directory entry, with the positions in the directory of
/// its offset and length fields, so a writer can patch them.
/// </summary>
public sealed record SaveEntry(
    string Name, string Extension,
    ulong Offset, ulong CompressedLength, ulong DecompressedLength,
    int OffsetField, int CompressedLengthField, int DecompressedLengthField);
