namespace FMDatabase.Save;

/// <summary>
/// One match the manager logs as played, with the share of its minutes he
/// played.
/// </summary>
public readonly record struct LoggedMatch(
    int Band,
    int Kind,
    bool ExtraTime,    // the 120-minute option
    int PlayedPercent, // share of the available minutes
    DateOnly Date)
{
    public int MinutesAvailable => ExtraTime ? 120 : 90;
    /// <summary>
    /// Integer division truncates: 33 percent of 120 minutes gives 39, not 39.6.
    /// </summary>
    public int MinutesPlayed => MinutesAvailable * PlayedPercent / 100;
}
