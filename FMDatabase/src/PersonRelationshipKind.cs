namespace FMDatabase;

/// <summary>
/// Relationship edge kind that connects persons to external entities.
/// </summary>
public static class PersonRelationshipKind
{
    /// <summary>
    /// These are raw bytes compared against index data, so each value must stay exactly as written.
    /// </summary>
    public const byte Club = 0x01;
    public const byte Person = 0x03;
    public const byte Nation = 0x08;
}

/// <summary>
/// Relationship type discriminators within the relationship index.
/// </summary>
public static class PersonRelationshipType
{
    public const byte SecondNationality = 9;
    public const byte SecondNationalityAlternate = 14;
    public const byte SettledStatus = 109;
    public const byte DivisionGames = 124;
    public const byte Ubiquitous = 70;
}
