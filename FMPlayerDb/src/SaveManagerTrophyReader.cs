using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;

namespace FMPlayerDb;

/// <summary>One trophy a save's human manager won: the competition, the club and the day.</summary>
public sealed record SaveManagerTrophy(
    uint CareerId, string ManagerName, uint ClubId, uint CompetitionId, DateOnly WonDate, int GroupIndex, int WinIndex);

/// <summary>
/// The trophies a save's human managers won.
/// </summary>
/// <remarks>
/// The humans section (<c>humans.dat</c>) keeps each human manager's trophy cabinet: his name,
/// length-prefixed, then a u32 count and that many 16-byte wins, each the competition id and the
/// club id (u32 each), the day won (u32, the year in the high 16 bits and the day of the year in
/// the low, as <see cref="FmDate"/> reads it), then the group the trophy is shelved in and its win
/// index (u16 each). The decompressed save is scanned for the name of each manager the header
/// lists, as <see cref="ManagerProfiles"/> finds his profile: the first count after his name whose
/// every win reads is his cabinet.
/// </remarks>
public static class SaveManagerTrophyReader
{
    /// <summary>More wins than this is not a cabinet.</summary>
    private const uint MaxWins = 1000;

    private const int WinLength = 16;

    public static IReadOnlyList<SaveManagerTrophy> Read(MappedFile save, SaveHeader header)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(header);

        var trophies = new List<SaveManagerTrophy>();
        foreach (var manager in header.Humans.Select(h => h.Manager).Where(m => m.Length > 0).Distinct())
        {
            if (ManagerProfiles.AfterName(save, manager).Select(at => Wins(save, at, header.CareerId, manager))
                    .FirstOrDefault(wins => wins is not null) is { } wins)
                trophies.AddRange(wins);
        }
        return trophies;
    }

    /// <summary>The wins counted at <paramref name="at"/>, or null when the count or any win does not read.</summary>
    private static List<SaveManagerTrophy>? Wins(MappedFile save, long at, uint careerId, string manager)
    {
        if (at + 4 > save.Length) return null;
        var count = save.U32(at);
        if (count is 0 or > MaxWins || at + 4 + count * WinLength > save.Length) return null;

        var wins = new List<SaveManagerTrophy>((int)count);
        for (var win = at + 4; win < at + 4 + count * WinLength; win += WinLength)
        {
            var competition = save.U32(win);
            var club = save.U32(win + 4);
            if (competition is 0 or uint.MaxValue || club is 0 or uint.MaxValue || FmDate.Decode(save.U32(win + 8)) is not { } won)
                return null;
            wins.Add(new SaveManagerTrophy(careerId, manager, club, competition, won, save.U16(win + 12), save.U16(win + 14)));
        }
        return wins;
    }
}
