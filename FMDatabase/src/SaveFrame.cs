namespace FMDatabase;

/// <summary>One zstd frame inside a save file.</summary>
public sealed record SaveFrame(
    int Index,
    long CompressedOffset,
    long CompressedLength,
    long DecompressedLength,
    /// <summary>Decompressed-payload family, chars 2..5 of the payload.</summary>
    string Family,
    /// <summary>SHA-256 of the decompressed payload, first 16 hex chars.</summary>
    string Sha256);
