namespace FMDatabase;

/// <summary>International caps, goals and contract type of a person.</summary>
public readonly record struct PersonInternationalRecord(int Caps, int Goals, byte? ContractType);
