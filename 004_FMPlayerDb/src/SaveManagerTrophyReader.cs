using IxreVia.Contracts.Import;
using FMDatabase;

namespace FMPlayerDb;

/// <summary>One trophy a save's human manager won: the competition, the club and the day.</summary>
public sealed record SaveManagerTrophy(
    uint CareerId, string ManagerName, uint ClubId, uint CompetitionId, DateOnly WonDate, int GroupIndex, int WinIndex);

/// <summary>
/// The trophies a save's human managers won.
/// </summary>
/// <remarks>
/// Where a save keeps a manager's trophies is not among the records part 020 reads (no reader
/// there names one), so no trophy is read yet: the result is empty and the trophy table stays
/// empty rather than holding guessed rows.
/// </remarks>
public static class SaveManagerTrophyReader
{
    public static IReadOnlyList<SaveManagerTrophy> Read(MappedFile save, SaveHeader header)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(header);
        return [];
    }
}
