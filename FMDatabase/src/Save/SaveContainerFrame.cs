using System.Buffers.Binary;

namespace FMDatabase.Save;

/// <summary>
/// One zstd frame of the save container: where it sits in the file, how big it is compressed,
/// and how big it decompresses to.
/// </summary>
public sealed record SaveContainerFrame(int Index, long Offset, int CompressedLength, long DecompressedLength);
