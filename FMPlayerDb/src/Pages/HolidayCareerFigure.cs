namespace FMPlayerDb.Pages;

/// <summary>
/// One captured season line of a squad player: the figures a save stat line is compared against to
/// spot a leftover of an earlier season.
/// </summary>
public sealed record HolidayCareerFigure(
    long UniqueId,
    string Season,
    int Minutes,
    int Starts,
    int Substitutes,
    int Goals,
    int Assists,
    int Passes);
