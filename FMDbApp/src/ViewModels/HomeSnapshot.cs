using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxreVia.Contracts;
using IxreVia.ViewModels.Squad;
using FMDbApp.Services;

namespace FMDbApp.ViewModels;

/// <summary>
/// The Hub's at-a-glance chips — one short, plain line per area of the app.
/// </summary>
internal sealed record HomeSnapshot(
    IReadOnlyList<HomeChip> Scouting,
    IReadOnlyList<HomeChip> Squad,
    IReadOnlyList<HomeChip> Holiday,
    IReadOnlyList<HomeChip> Trophies,
    IReadOnlyList<HomeChip> Stats)
{
    /// <summary>
    /// Reads all five in one go, each one guarded so a single failure —
    /// however it surfaces — costs that chip rather than the whole card.
    /// </summary>
    public static HomeSnapshot Read(PlayerDatabaseService database, ShortlistService shortlists) => new(
        Try(() => ReadScouting(shortlists)),
        Try(() => ReadSquad(database)),
        Try(() => ReadHoliday(database)),
        Try(() => ReadTrophies(database)),
        Try(() => ReadStats(database)));

    /// <summary>
    /// Runs one reader and turns any failure except running out of memory into an empty chip list,
    /// which the card shows the same as having nothing to say.
    /// </summary>
    private static IReadOnlyList<HomeChip> Try(System.Func<IReadOnlyList<HomeChip>> read)
    {
        try
        {
            return read();
        }
        catch (System.Exception exception) when (exception is not System.OutOfMemoryException)
        {
            return System.Array.Empty<HomeChip>();
        }
    }

    // The first team is the staff squad at its lowest team order.
    private static IReadOnlyList<HomeChip> ReadSquad(PlayerDatabaseService database)
    {
        IReadOnlyList<ImportedSquadPlayer> staff = database.ReadSquadPlayers();
        // Min throws on an empty sequence, so an empty staff list has to return first.
        if (staff.Count == 0) return System.Array.Empty<HomeChip>();

        int firstTeam = staff.Min(m => m.TeamOrder);
        // Grouping by UniqueId counts a player listed more than once at that team order only once.
        List<PlayerRow> firstTeamRows = staff
            .Where(m => m.TeamOrder == firstTeam)
            .GroupBy(m => m.Player.UniqueId)
            .Select(g => g.First().Player)
            .ToList();

        List<HomeChip> chips = [new HomeChip($"{firstTeamRows.Count} in the first team")];

        // Contract cover is read against the end of the season the save falls
        // in, the 30th of June. Undated contracts are left out rather than
        // counted as expiring.
        if (database.SaveGameDate is { } saveDate)
        {
            // The season turns on 1 July. A save dated 15 Aug 2024 reads against 30 Jun 2025, and
            // one dated 1 Mar 2025 does too.
            DateOnly seasonEnd = new(saveDate.Month >= 7 ? saveDate.Year + 1 : saveDate.Year, 6, 30);
            // Contracts already past their date also count, and expiry text not in exact
            // yyyy-MM-dd form is skipped.
            int ending = firstTeamRows.Count(p =>
                DateOnly.TryParseExact(p.ContractExpiryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly expiry)
                && expiry <= seasonEnd);
            // No chip is added when nothing ends, so the card never shows a zero count.
            if (ending > 0) chips.Add(new HomeChip(Count(ending, "contract ends", "contracts end") + " this summer"));
        }

        return chips;
    }

    private static IReadOnlyList<HomeChip> ReadScouting(ShortlistService shortlists)
    {
        IReadOnlyList<uint> current = shortlists.CurrentPlayerIds();
        return
        [
            new HomeChip(current.Count == 0
                ? "Nobody in " + shortlists.CurrentName + " yet"
                : Count(current.Count, "player", "players") + " in " + shortlists.CurrentName),
        ];
    }

    private static IReadOnlyList<HomeChip> ReadHoliday(PlayerDatabaseService database)
    {
        // Without a save date this area has no chip.
        return database.SaveGameDate is not { } asOf
            ? System.Array.Empty<HomeChip>()
            : [new HomeChip("As of " + asOf.ToString("d MMM yyyy", CultureInfo.CurrentCulture))];
    }

    private static IReadOnlyList<HomeChip> ReadTrophies(PlayerDatabaseService database)
    {
        // One total of wins across every competition. Zero gets its own wording instead of a
        // count.
        int won = database.ReadCompetitions().Sum(c => c.Wins);
        return [new HomeChip(won == 0 ? "None won yet" : Count(won, "trophy", "trophies") + " won this career")];
    }

    private static IReadOnlyList<HomeChip> ReadStats(PlayerDatabaseService database)
    {
        int seasons = database.Seasons().Count;
        // With no seasons, no chip is shown.
        return seasons == 0 ? System.Array.Empty<HomeChip>() : [new HomeChip(Count(seasons, "season", "seasons") + " recorded")];
    }

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 players". N0 groups thousands in the user's
    /// culture, for example "1,234".
    /// </summary>
    private static string Count(int n, string one, string many) =>
        n.ToString("N0", CultureInfo.CurrentCulture) + " " + (n == 1 ? one : many);
}
