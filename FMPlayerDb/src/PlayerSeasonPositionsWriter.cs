using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Writes positions-played history into <c>player_season_positions</c>, one stint at a time.
/// </summary>
/// <remarks>
/// <para>
/// A stint's positions are <b>replaced</b>: the <c>DELETE</c> removes any rows the same stint holds
/// under the same or an earlier <c>GameDate</c>, and the entries are inserted afresh under this
/// capture's date. A stint held under a later capture is left alone.
/// </para>
/// <para>One transaction spans every call, so an import of a full history does not pay a commit per
/// stint. Not thread-safe. Do not interleave with another transaction on the same connection.</para>
/// </remarks>
public sealed class PlayerSeasonPositionsWriter : IDisposable
{
    private readonly SqliteTransaction _transaction;
    private readonly SqliteCommand _delete, _held, _insert;
    private readonly SqliteParameter _deleteUid, _deleteStint;
    private readonly SqliteParameter _heldUid, _heldStint;
    private readonly SqliteParameter _insertUid, _insertStint, _insertSlot, _insertPosition;
    private readonly SqliteParameter _games, _goals, _assists, _cleanSheets, _additive;
    private bool _committed;

    public PlayerSeasonPositionsWriter(SqliteConnection connection, DateOnly gameDate)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Season is derived once from the capture's date, and every row goes under that label.
        Season = IxreVia.Contracts.FmSeason.Label(gameDate);
        GameDate = gameDate;
        // "O" gives yyyy-MM-dd for a DateOnly, so the text comparison GameDate <= $date orders as
        // the dates do.
        string gameDateText = gameDate.ToString("O");

        // Microsoft.Data.Sqlite requires each command on a connection with a pending transaction
        // to name that transaction, hence the assignment on all three commands.
        _transaction = connection.BeginTransaction();

        _delete = connection.CreateCommand();
        _delete.Transaction = _transaction;
        _delete.CommandText = """
            DELETE FROM player_season_positions
             WHERE PlayerUniqueId = $uid AND Season = $season AND Stint = $stint
               AND GameDate <= $date;
            """;
        // Season and date are fixed per writer and bound once; only uid, stint and the entry
        // values change per call.
        _delete.Parameters.AddWithValue("$season", Season);
        _delete.Parameters.AddWithValue("$date", gameDateText);
        // Parameter objects are kept so each call rebinds values without rebuilding the commands.
        _deleteUid = _delete.Parameters.Add("$uid", SqliteType.Integer);
        _deleteStint = _delete.Parameters.Add("$stint", SqliteType.Integer);

        _held = connection.CreateCommand();
        _held.Transaction = _transaction;
        // Read back what the DELETE left standing, so a stint the store already holds under a
        // later capture is reported rather than silently rewritten.
        _held.CommandText = """
            SELECT EXISTS(SELECT 1 FROM player_season_positions
                           WHERE PlayerUniqueId = $uid AND Season = $season AND Stint = $stint);
            """;
        _held.Parameters.AddWithValue("$season", Season);
        _heldUid = _held.Parameters.Add("$uid", SqliteType.Integer);
        _heldStint = _held.Parameters.Add("$stint", SqliteType.Integer);

        _insert = connection.CreateCommand();
        _insert.Transaction = _transaction;
        _insert.CommandText = """
            INSERT INTO player_season_positions
                (PlayerUniqueId, Season, Stint, Slot, Position, GameDate,
                 Games, Goals, Assists, CleanSheets, AdditiveStat)
            VALUES ($uid, $season, $stint, $slot, $position, $date,
                 $games, $goals, $assists, $cleanSheets, $additive);
            """;
        _insert.Parameters.AddWithValue("$season", Season);
        _insert.Parameters.AddWithValue("$date", gameDateText);
        _insertUid = _insert.Parameters.Add("$uid", SqliteType.Integer);
        _insertStint = _insert.Parameters.Add("$stint", SqliteType.Integer);
        _insertSlot = _insert.Parameters.Add("$slot", SqliteType.Integer);
        _insertPosition = _insert.Parameters.Add("$position", SqliteType.Text);
        _games = _insert.Parameters.Add("$games", SqliteType.Integer);
        _goals = _insert.Parameters.Add("$goals", SqliteType.Integer);
        _assists = _insert.Parameters.Add("$assists", SqliteType.Integer);
        _cleanSheets = _insert.Parameters.Add("$cleanSheets", SqliteType.Integer);
        _additive = _insert.Parameters.Add("$additive", SqliteType.Integer);
    }

    /// <summary>The label of the season every row is written under.</summary>
    public string Season { get; }

    public DateOnly GameDate { get; }

    /// <summary>Stints the table holds this capture's positions for, after <see cref="Write"/>.</summary>
    public int StintsWritten { get; private set; }

    public int EntriesWritten { get; private set; }

    /// <summary>Stints skipped for holding a later capture's positions. To be reported, not moved over.</summary>
    public int StintsHeldByLaterCapture { get; private set; }

    /// <summary>
    /// Writes one stint's positions, replacing whatever is there under the same <c>GameDate &lt;=</c>
    /// guard.
    /// </summary>
    /// <remarks>
    /// A stint the table already holds under a <b>later</b> <c>GameDate</c> is left alone and counted.
    /// </remarks>
    /// <returns>Entries written for the stint, zero when none were written.</returns>
    public int Write(uint uid, int stint, IReadOnlyList<FMDatabase.Save.PositionPlayed> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        if (_committed)
            throw new InvalidOperationException("This writer has been committed; open another one.");
        // An empty list returns before the DELETE, so the stint's stored rows stay as they were.
        if (positions.Count == 0)
            return 0;

        // uid is widened to long to fit the Integer parameter without a sign change.
        _deleteUid.Value = (long)uid;
        _deleteStint.Value = stint;
        // The DELETE must run before the check: it removes same- and earlier-dated rows, so
        // whatever the check finds can only be later. Checking first would count a same-date
        // rewrite as held.
        _delete.ExecuteNonQuery();

        _heldUid.Value = (long)uid;
        _heldStint.Value = stint;
        if (Convert.ToInt64(_held.ExecuteScalar()) != 0)
        {
            // A row still standing after the DELETE names a later capture than this one's,
            // and rewriting would walk it backwards.
            StintsHeldByLaterCapture++;
            // Any earlier-dated rows of this stint were already removed by the DELETE above; only
            // the later ones remain.
            return 0;
        }

        _insertUid.Value = (long)uid;
        _insertStint.Value = stint;

        int written = 0;
        // Only the first entry for each slot is written.
        HashSet<int>? seenSlots = positions.Count > 1 ? new HashSet<int>(positions.Count) : null;
        foreach (FMDatabase.Save.PositionPlayed position in positions)
        {
            // Slots 3, 5, 3 insert two rows; the second slot 3 is dropped.
            if (seenSlots is not null && !seenSlots.Add(position.Slot))
                continue;
            _insertSlot.Value = position.Slot;
            _insertPosition.Value = position.Position;
            _games.Value = position.Games;
            _goals.Value = position.Goals;
            _assists.Value = position.Assists;
            _cleanSheets.Value = position.CleanSheets;
            _additive.Value = position.AdditiveStat;
            _insert.ExecuteNonQuery();
            written++;
        }

        // A stint written twice by one writer counts twice, though the second DELETE, under the
        // same date, removes the first call's rows.
        StintsWritten++;
        EntriesWritten += written;
        return written;
    }

    public void Commit()
    {
        if (_committed)
            throw new InvalidOperationException("This writer has already been committed.");
        // _committed is set only once Commit succeeds, so a failed commit leaves the writer
        // uncommitted.
        _transaction.Commit();
        _committed = true;
    }

    /// <summary>
    /// Disposing without Commit rolls back every stint written. The commands are disposed before
    /// the transaction they name.
    /// </summary>
    public void Dispose()
    {
        _insert.Dispose();
        _held.Dispose();
        _delete.Dispose();
        _transaction.Dispose();
    }
}
