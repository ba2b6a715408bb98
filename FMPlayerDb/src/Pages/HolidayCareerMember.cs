/*
 * Immutable record that wraps a HolidayCareerPlayer with a team order, display name and team code.
 */
namespace FMPlayerDb.Pages;

public sealed record HolidayCareerMember(
    int TeamOrder,
    string DisplayName,
    uint TeamCode,
    HolidayCareerPlayer Player);
