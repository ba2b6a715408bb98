/*
 * Immutable record holding a player's unique id, name and position summary text.
 */
namespace FMPlayerDb.Pages;

public sealed record HolidayCareerPlayer(long UniqueId, string Name, string PositionSummary);
