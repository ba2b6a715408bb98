namespace FMDatabase;

/// <summary>
/// One FM25 nation's record, as it appears in the game's nation-name table (<c>LangUpdateDb</c>).
/// </summary>
public sealed record Nation(int Id, string Name, string Code, string Demonym);
