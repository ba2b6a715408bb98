using IxreVia.Contracts;
using FMDatabase;
using FMDatabase.Save;
using Microsoft.Data.Sqlite;
using Skip = FMPlayerDb.DetailedStatsApplier.SkipReason;

namespace FMPlayerDb;

/// <summary>
/// What <see cref="RingBackfill.Apply"/> accomplished.
/// </summary>
/// <param name="Season">The game's current season — the one a backfill stamps onto.</param>
public sealed record RingBackfillResult(
    string Season,
    int RunsFound,
    int RowsUpdated,
    int RunsWithoutRing,
    int RunsNotInDatabase,
    int RunsSkipped);

/// <summary>
/// Recovers the ring-eligible counts of each own-club main-squad run in the save and writes them onto
/// the current season's <c>player_season_stats</c> rows.
/// </summary>
public sealed class RingBackfill
{
    /// <summary>
    /// Uses the same all-or-nothing commit as the rating backfill, but the counts go onto the
    /// current season's rows, not the previous season's.
    /// </summary>
    public RingBackfillResult Apply(
        string decompressedSavePath, string databasePath,
        DateOnly gameDate, PersonIndexTable? index = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(decompressedSavePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        using var map = new MappedFile(decompressedSavePath);
        index ??= PersonIndexTable.Build(map);

        var season = FmSeason.Label(gameDate);
        // The run picks its ring competition for the season starting in this year.
        var startYear = FmSeason.StartYear(gameDate);

        using var connection = new SqliteConnection("Data Source=" + databasePath);
        connection.Open();
        PlayerDbSchema.EnsureDetailedStatsTable(connection);

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        // Only rows captured at or before the given date are touched.
        command.CommandText = """
            UPDATE player_season_stats
               SET RingCompetition        = $competition,
                   RingCompetitionMatches = $matches,
                   RingMatches            = $ringMatches
             WHERE PlayerUniqueId = $uid AND Season = $season AND Stint = $stint
               AND GameDate <= $date;
            """;
        command.Parameters.AddWithValue("$season", season);
        // The round-trip format gives yyyy-MM-dd, so rows captured after the game date compare
        // greater and are left as they are.
        command.Parameters.AddWithValue("$date", gameDate.ToString("O"));
        var uid = command.Parameters.Add("$uid", SqliteType.Integer);
        var stint = command.Parameters.Add("$stint", SqliteType.Integer);
        var competition = command.Parameters.Add("$competition", SqliteType.Integer);
        var matches = command.Parameters.Add("$matches", SqliteType.Integer);
        var ringMatches = command.Parameters.Add("$ringMatches", SqliteType.Integer);

        int found = 0, updated = 0, withoutRing = 0, notInDatabase = 0, skipped = 0;

        foreach (var attributed in DetailedStatsApplier.AttributeRuns(map, index, cancellationToken))
        {
            found++;
            if (attributed.Skip != Skip.None) { skipped++; continue; }

            var run = attributed.Run;
            var ring = run.RingCompetition(startYear);
            // Without a ring, the existing counts are kept, not cleared.
            if (ring == null) { withoutRing++; continue; }

            uid.Value = (long)attributed.Uid.Value;
            stint.Value = attributed.Stint;
            competition.Value = ring.Competition;
            matches.Value = ring.Matches;
            ringMatches.Value = ring.RingMatches;
            // With no ScopeKey filter, one run updates every scope row of its stint, so updated
            // can exceed the runs found. Zero also results when all its rows were captured after
            // the game date.
            var changed = command.ExecuteNonQuery();
            // No row at all: the captured section is older than this database, or its runs are longer.
            if (changed == 0) notInDatabase++;
            else updated += changed;
        }

        transaction.Commit();

        return new RingBackfillResult(season, found, updated, withoutRing, notInDatabase, skipped);
    }
}
