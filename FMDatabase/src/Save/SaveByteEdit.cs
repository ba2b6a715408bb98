namespace FMDatabase.Save;

/// <summary>One byte-level edit to a save: where it goes, the bytes written there, and what it changes.</summary>
public sealed record SaveByteEdit(long Offset, byte[] Bytes, string What);
