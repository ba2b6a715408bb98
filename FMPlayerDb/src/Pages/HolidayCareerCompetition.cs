/*
 * Immutable record with value equality, holding a competition's id, name, tier and nation name.
 */
namespace FMPlayerDb.Pages;

public sealed record HolidayCareerCompetition(
    uint Id,
    string Name,
    int Tier,
    string NationName);
