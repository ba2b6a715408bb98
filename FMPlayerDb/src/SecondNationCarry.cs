using System.Data;
using FMDatabase.Save;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Keeps a player's second nations in step with the save: the database's nation is carried in as a
/// second nation when the save names another, and a second-nation row for the save's nation is
/// withdrawn when the database holds a different nation for the same player.
/// </summary>
public sealed class SecondNationCarry : IAsyncDisposable
{
    private readonly SqliteCommand _carry;
    private readonly SqliteCommand _drop;

    public SecondNationCarry(SqliteConnection connection, SqliteTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _carry = connection.CreateCommand();
        _carry.Transaction = transaction;
        // The row is carried only when the database row for the uid has the save block's name and
        // a non-zero nation different from the save's. INSERT OR IGNORE gives 0 when the row
        // already exists.
        _carry.CommandText = "INSERT OR IGNORE INTO player_second_nation (UniqueId, NationId, Ntin) SELECT UniqueId, NationId, NULL FROM players WHERE UniqueId = $uid AND Name = $name AND NationId <> 0 AND NationId <> $nid";
        _drop = connection.CreateCommand();
        _drop.Transaction = transaction;
        // Withdraws the save nation's second-nation row only when the same named player's database
        // nation differs from it.
        _drop.CommandText = "DELETE FROM player_second_nation WHERE UniqueId = $uid AND NationId = $nid AND EXISTS (SELECT 1 FROM players WHERE UniqueId = $uid AND Name = $name AND NationId <> $nid)";
        // Both commands are built once and reused for each player; only the parameter values
        // change.
        foreach (SqliteCommand command in new[] { _carry, _drop })
        {
            Add(command, "$uid", DbType.Int64);
            Add(command, "$name", DbType.String);
            Add(command, "$nid", DbType.Int32);
        }
    }

    /// <returns>Rows newly carried in, and second-nation rows withdrawn.</returns>
    public async Task<(int Carried, int Dropped)> ExecuteAsync(uint uniqueId, string blockName, int nationId, CancellationToken cancellationToken = default)
    {
        foreach (SqliteCommand command in new[] { _carry, _drop })
        {
            // A uint always fits in the Int64 parameter.
            command.Parameters["$uid"].Value = (long)uniqueId;
            command.Parameters["$name"].Value = blockName;
            command.Parameters["$nid"].Value = nationId;
        }
        int carried = await _carry.ExecuteNonQueryAsync(cancellationToken);
        int dropped = await _drop.ExecuteNonQueryAsync(cancellationToken);
        return (carried, dropped);
    }

    private static void Add(SqliteCommand command, string name, DbType type)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Disposes only the commands; the connection and transaction stay with the caller.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _carry.DisposeAsync();
        await _drop.DisposeAsync();
    }
}
