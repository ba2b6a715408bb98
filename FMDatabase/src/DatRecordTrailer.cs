namespace FMDatabase;

/// <summary>
/// A record's trailer inside a table: the offset of its ordinal (the id follows twice) and the id.
/// </summary>
public sealed record DatRecordTrailer(int Offset, uint Id);
