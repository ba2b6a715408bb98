using FMDatabase;
using FMDatabase.Save;

using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// What a positions backfill did with a store.
/// </summary>
/// <param name="Season">The label of the season the history sits under.</param>
/// <param name="RunsFound">Detailed block runs the backfill attributed.</param>
/// <param name="RunsWithList">Runs whose block carried a positions list.</param>
/// <param name="RunsWithEmptyList">Runs whose block carried an empty positions list.</param>
/// <param name="RunsWithoutBlock">Runs that carried no positions list at all.</param>
/// <param name="StintsWritten">Stints the store was given a positions list for.</param>
/// <param name="EntriesWritten">The positions entries those stints held.</param>
/// <param name="StintsHeldByLaterCapture">
/// Stints already held under a later capture than <c>GameDate</c>, left untouched.
/// </param>
/// <param name="RunsSkipped">
/// Runs <see cref="DetailedStatsApplier.AttributeRuns"/> reported as skips, whatever the reason.
/// </param>
public sealed record PositionsBackfillResult(
    string Season,
    int RunsFound, int RunsWithList, int RunsWithEmptyList, int RunsWithoutBlock,
    int StintsWritten, int EntriesWritten, int StintsHeldByLaterCapture, int RunsSkipped);

/// <summary>
/// Fills <c>player_season_positions</c> with each stint's positions history, read out of a save.
/// </summary>
/// <remarks>
/// <para>
/// A stint the store already holds under a later capture keeps what it holds and counts as
/// <c>StintsHeldByLaterCapture</c>.
/// </para>
/// <para>
/// Attribution runs the shared walk; a run it reports as a skip is not written and is counted in
/// <see cref="PositionsBackfillResult.RunsSkipped"/>.
/// </para>
/// <para>
/// A plain instance holding no state, and two instances over different stores run independently.
/// </para>
/// </remarks>
public sealed class PositionsBackfill
{
    /// <summary>
    /// Reads a decompressed save and writes its history into the store's
    /// <c>player_season_positions</c>, creating the table when the store predates this step.
    /// </summary>
    /// <remarks>
    /// <paramref name="gameDate"/> is the capture's own game date, so a stint the store already
    /// holds under a later one is left alone rather than overwritten.
    /// </remarks>
    /// <param name="index">
    /// A person-table index over the save; built from the save when none is given.
    /// </param>
    public PositionsBackfillResult Apply(
        string decompressedSavePath, string databasePath, DateOnly gameDate,
        PersonIndexTable? index = null, CancellationToken cancellationToken = default)
    {
        // Both paths are checked before the save is mapped or the store opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(decompressedSavePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        using MappedFile save = new(decompressedSavePath);
        // A supplied index is used as given; otherwise one is built from this mapped save.
        index ??= PersonIndexTable.Build(save);

        using SqliteConnection connection = new($"Data Source={databasePath}");
        connection.Open();
        // The table must exist before the writer opens its transaction and runs its commands
        // against it.
        PlayerDbSchema.EnsurePlayerSeasonPositionsTable(connection);
        using PlayerSeasonPositionsWriter writer = new(connection, gameDate);

        // Every run counts in found, so found equals skipped + withList + withEmpty +
        // withoutBlock.
        int found = 0, withList = 0, withEmpty = 0, withoutBlock = 0, skipped = 0;
        foreach (DetailedStatsApplier.AttributedRun attr in DetailedStatsApplier.AttributeRuns(
            save, index, cancellationToken))
        {
            found++;
            // A skipped run is counted before its positions are looked at.
            if (attr.Skip != DetailedStatsApplier.SkipReason.None)
            {
                skipped++;
                continue;
            }

            IReadOnlyList<PositionPlayed>? positions = attr.Run.PositionsPlayed;
            // Null and empty lists are counted apart; neither reaches the writer, so such a stint
            // keeps whatever the store already holds.
            if (positions is null)
                withoutBlock++;
            else if (positions.Count == 0)
                withEmpty++;
            else
            {
                withList++;
                // withList counts runs; StintsWritten counts writer calls that inserted, so they
                // differ when a stint is held by a later capture.
                writer.Write(attr.Uid.Value, attr.Stint, positions);
            }
        }

        // One commit for the whole walk. If the walk throws, cancellation included, the writer is
        // disposed uncommitted and every stint written is rolled back.
        writer.Commit();
        return new PositionsBackfillResult(
            writer.Season, found, withList, withEmpty, withoutBlock,
            writer.StintsWritten, writer.EntriesWritten, writer.StintsHeldByLaterCapture, skipped);
    }
}
