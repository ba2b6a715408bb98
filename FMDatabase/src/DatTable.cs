namespace FMDatabase;

/// <summary>
/// One marked table of a database file: its position among the markers, where its body starts
/// (after the 12-byte header) and ends (at the next marker), and the record count in its header.
/// </summary>
public sealed record DatTable(int Index, int Start, int End, int Count);
