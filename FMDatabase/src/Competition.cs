namespace FMDatabase;

/// <summary>
/// One competition the game can compile into a save: its id and ordinal, its names and code, its
/// reputation, its tier and the nation it belongs to.
/// </summary>
public sealed record Competition(uint Id, int Ordinal, string Name, string ShortName, string Code, int Reputation, int Tier, int NationId);
