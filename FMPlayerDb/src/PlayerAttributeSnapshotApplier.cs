using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>Copies this game-year's player attributes into
/// <c>player_season_attributes</c> after an import, so a later season can still see them.</summary>
public sealed class PlayerAttributeSnapshotApplier
{
    // The players counted and copied: those in a loaded league.
    private const string Eligible = "IsInLoadedLeague = 1";

    public PlayerAttributeSnapshotResult Apply(
        string databasePath,
        DateOnly gameDate,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // All rows from this call share this season label, so one season holds at most one
        // snapshot per player and holder.
        string season = FmSeason.Label(gameDate);

        using SqliteConnection connection = BuildConnection.Open(databasePath);
        if (!HasPlayersTable(connection))
        {
            // Nothing is created here; the snapshot table is only ensured when there is a players
            // table to copy.
            return new PlayerAttributeSnapshotResult(season, 0, 0, 0);
        }
        PlayerDbSchema.EnsurePlayerAttributeSnapshotTable(connection);
        cancellationToken.ThrowIfCancellationRequested();

        using SqliteTransaction transaction = connection.BeginTransaction();
        // The count and the copy run inside one transaction, so both see the same set of eligible
        // players.
        int sourced, inserted;
        using (SqliteCommand sourcedCommand = connection.CreateCommand())
        {
            sourcedCommand.Transaction = transaction;
            sourcedCommand.CommandText = $"SELECT COUNT(*) FROM players WHERE {Eligible};";
            sourced = Convert.ToInt32(sourcedCommand.ExecuteScalar());
        }
        using (SqliteCommand insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = InsertSql;
            insert.Parameters.AddWithValue("$season", season);
            // "O" gives yyyy-MM-dd for a DateOnly, e.g. 2025-07-01. That makes the text comparison
            // in the conflict filter follow date order.
            insert.Parameters.AddWithValue("$date", gameDate.ToString("O"));
            // Rows skipped by the conflict filter are not reported as changes, so they are not
            // counted here.
            inserted = insert.ExecuteNonQuery();
        }
        transaction.Commit();
        // The last figure is eligible players that were not written, e.g. 500 sourced and 480
        // inserted gives 20 kept at a later date.
        return new PlayerAttributeSnapshotResult(season, sourced, inserted, sourced - inserted);
    }

    // One statement: every attribute column comes from the players table, filtered by the same
    // constant as the count so the two agree. A newer game date replaces an older snapshot.
    private static string InsertSql => $"""
        INSERT INTO player_season_attributes
            (PlayerUniqueId, HolderId, Season, GameDate, {PlayerAttributeSnapshotColumns.NameList})
        SELECT UniqueId, HolderId, $season, $date, {PlayerAttributeSnapshotColumns.NameList}
          FROM players
         WHERE {Eligible}
        ON CONFLICT (PlayerUniqueId, HolderId, Season) DO UPDATE SET
            GameDate = excluded.GameDate,
            {string.Join(",\n    ", PlayerAttributeSnapshotColumns.All.Select(c => $"{c.Name} = excluded.{c.Name}"))}
        WHERE excluded.GameDate >= player_season_attributes.GameDate;
        """;

    // A database without a players table has nothing to snapshot.
    private static bool HasPlayersTable(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'players';";
        return command.ExecuteScalar() is not null;
    }
}
