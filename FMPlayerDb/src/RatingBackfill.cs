using IxreVia.Contracts;
using FMDatabase;
using FMDatabase.Save;
using Microsoft.Data.Sqlite;
using Skip = FMPlayerDb.DetailedStatsApplier.SkipReason;

namespace FMPlayerDb;

/// <summary>What <see cref="RatingBackfill.Apply"/> accomplished.</summary>
/// <param name="Season">The game's current season at the date the backfill was given.</param>
/// <param name="TargetSeason">The previous season, whose rows the rating is written onto.</param>
/// <param name="RunsFound">Own-club main-squad runs scanned straight off the save via
/// <see cref="DetailedStatsApplier.AttributeRuns"/>.</param>
/// <param name="RunsWithRating">Runs that carried a rating at all.</param>
/// <param name="RowsUpdated">Rows actually changed.</param>
/// <param name="RunsWithoutRating">Runs scanned that carried no rating.</param>
/// <param name="RunsNotInDatabase">Runs with a rating that no row in the table matched.</param>
/// <param name="RunsSkipped">Runs the decoder bailed on.</param>
public sealed record RatingBackfillResult(
    string Season,
    string TargetSeason,
    int RunsFound,
    int RunsWithRating,
    int RowsUpdated,
    int RunsWithoutRating,
    int RunsNotInDatabase,
    int RunsSkipped);

/// <summary>
/// Recovers the previous season's average rating from each own-club main-squad run in the save and
/// writes it onto that season's overall <c>player_season_stats</c> row.
/// </summary>
public sealed class RatingBackfill
{
    /// <summary>
    /// Nothing is written unless the whole scan completes: an exception or cancellation during the
    /// run scan leaves the transaction uncommitted, and disposing it rolls back.
    /// </summary>
    public RatingBackfillResult Apply(string decompressedSavePath, string databasePath,
        DateOnly gameDate, PersonIndexTable? index = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(decompressedSavePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        using var map = new MappedFile(decompressedSavePath);
        index ??= PersonIndexTable.Build(map);

        var season = FmSeason.Label(gameDate);
        // The rating a run carries belongs to the season before the game date, so rows are matched
        // on the label of the previous start year.
        var target = FmSeason.LabelForStartYear(FmSeason.StartYear(gameDate) - 1);

        using var connection = new SqliteConnection("Data Source=" + databasePath);
        connection.Open();
        PlayerDbSchema.EnsureDetailedStatsTable(connection);

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        // Only the overall row of the previous season, and never over a rating sourced at a later date.
        command.CommandText = """
            UPDATE player_season_stats
               SET AverageRatingX100   = $rating,
                   AverageRatingSource = $date
             WHERE PlayerUniqueId = $uid AND Season = $season AND Stint = $stint
               AND ScopeKey = 'overall'
               AND (AverageRatingSource IS NULL OR AverageRatingSource <= $date);
            """;
        command.Parameters.AddWithValue("$season", target);
        // The round-trip format gives yyyy-MM-dd, so SQL text comparison orders the same as the
        // dates.
        command.Parameters.AddWithValue("$date", gameDate.ToString("O"));
        var uid = command.Parameters.Add("$uid", SqliteType.Integer);
        var stint = command.Parameters.Add("$stint", SqliteType.Integer);
        var rating = command.Parameters.Add("$rating", SqliteType.Integer);

        // Every run lands in exactly one of skipped, withoutRating or withRating; updated counts
        // rows, not runs.
        int found = 0, withRating = 0, updated = 0, withoutRating = 0, notInDatabase = 0, skipped = 0;

        foreach (var attributed in DetailedStatsApplier.AttributeRuns(map, index, cancellationToken))
        {
            found++;
            if (attributed.Skip != Skip.None) { skipped++; continue; }

            var run = attributed.Run;
            var seasonTotal = run.SeasonTotal;
            // A missing or non-positive rating leaves the row alone rather than writing zero over
            // it.
            if (seasonTotal == null || seasonTotal.PreviousSeasonAverageRatingX100 <= 0)
            {
                withoutRating++;
                continue;
            }
            withRating++;

            uid.Value = (long)attributed.Uid.Value;
            stint.Value = attributed.Stint;
            rating.Value = seasonTotal.PreviousSeasonAverageRatingX100;
            // Zero also results when the row's rating came from a later date, so those runs are
            // counted as not in the database.
            var changed = command.ExecuteNonQuery();
            // No row at all: the captured section is older than this database, or its runs are longer.
            if (changed == 0) notInDatabase++;
            else updated += changed;
        }

        transaction.Commit();

        return new RatingBackfillResult(season, target, found, withRating, updated, withoutRating, notInDatabase, skipped);
    }
}
