/*
 * Records one name found in the container, with its table and file position.
 */
namespace FMDatabase;

/// <summary>
/// Locate counts Table from 0 over the long runs it keeps; Length is the name's UTF-8 byte count.
/// </summary>
public sealed record NameTableEntry(int Table, uint Id, long Offset, int Length, string Name);
