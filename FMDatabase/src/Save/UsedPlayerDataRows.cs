namespace FMDatabase.Save;

/// <summary>The relationship rows a player-file import produces: one start per (player, club) at the player's earliest appearance
/// there, club results in entry order, and international caps per (player, team). Built from the in-memory file data before any write.
/// <see cref="Empty"/> when no used file is attached.</summary>
public sealed partial record UsedPlayerDataRows(
    IReadOnlyList<UsedPlayerDataRows.Start> Starts,
    IReadOnlyList<UsedPlayerDataRows.Result> ClubResults,
    IReadOnlyList<UsedPlayerDataRows.International> Internationals)
{
    public static UsedPlayerDataRows Empty { get; } = new(Array.Empty<Start>(), Array.Empty<Result>(), Array.Empty<International>());

    /// <summary>
    /// FirstKind is the Kind of the summary chosen as earliest, with the lowest Kind winning a date
    /// tie.
    /// </summary>
    public readonly record struct Start(uint Uid, uint ClubId, DateOnly FirstPlayed, int FirstKind);

    /// <summary>
    /// Seq is the zero-based position in the source list, so the third entry gets 2.
    /// </summary>
    public readonly record struct Result(uint ClubId, int Seq, ClubResult Entry);

    public readonly record struct International(uint Uid, int Team, int Seq, InternationalMatch Match);
}
