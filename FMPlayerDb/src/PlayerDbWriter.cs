/*
 * Fills a SQLite database with players, clubs, club state, competitions, nation transfer value
 * bands and meta key/value pairs. Players go through a long-lived writer: the constructor begins a
 * transaction, reads which columns the players table has, keeps the binders for those columns and
 * prepares one raw INSERT OR REPLACE. Each Add then binds and steps that statement, and Commit
 * ends the transaction. The static writers each open, fill and commit a transaction of their own
 * with parameterized ADO.NET commands. Microsoft.Data.Sqlite does not nest transactions, so they
 * cannot run on a connection where a PlayerDbWriter still holds its transaction open.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using FMDatabase;
using SQLitePCL;

namespace FMPlayerDb;

#region context

/// <summary>
/// Writes player rows into the database the completion step produces, in the same transaction as the rest of the build.
/// </summary>
public sealed class PlayerDbWriter : IDisposable {
    /// <summary>
    /// Native handle of the connection, used for the raw prepare, step and error-message calls. It
    /// is only usable while the caller keeps the connection open.
    /// </summary>
    private readonly sqlite3 _handle;
    /// <summary>
    /// Prepared once and reused for every row; Dispose finalizes it.
    /// </summary>
    private readonly sqlite3_stmt _insert;
    /// <summary>
    /// SQLite transactions belong to the connection, so rows stepped through the raw statement on
    /// the same handle fall inside this transaction.
    /// </summary>
    private readonly SqliteTransaction _transaction;
    /// <summary>
    /// Binder i fills parameter i + 1 of the insert, in the same order as the column list it was
    /// prepared with.
    /// </summary>
    private readonly Action<sqlite3_stmt, int, PlayerRow>[] _binders;
    private bool _disposed;

    #endregion

    #region data

    public static void Bind(sqlite3_stmt statement, int index, long value) => raw.sqlite3_bind_int64(statement, index, value);
    /// <summary>
    /// A null value binds SQL NULL; any other value binds as a 64-bit integer.
    /// </summary>
    public static void Bind(sqlite3_stmt statement, int index, long? value) {
        if (value is { } present) raw.sqlite3_bind_int64(statement, index, present);
        else raw.sqlite3_bind_null(statement, index);
    }
    /// <summary>
    /// Widens to long? and reuses that overload, so 7 binds 7 and null binds NULL.
    /// </summary>
    public static void Bind(sqlite3_stmt statement, int index, int? value) => Bind(statement, index, value is { } present ? present : default(long?));
    /// <summary>
    /// SQLite has no boolean type, so true is stored as 1 and false as 0.
    /// </summary>
    public static void Bind(sqlite3_stmt statement, int index, bool value) => raw.sqlite3_bind_int64(statement, index, value ? 1 : 0);
    /// <summary>
    /// Three states: true binds 1, false binds 0, and null binds NULL.
    /// </summary>
    public static void Bind(sqlite3_stmt statement, int index, bool? value) => Bind(statement, index, value is { } present ? (present ? 1 : 0) : default(long?));
    public static void Bind(sqlite3_stmt statement, int index, double value) => raw.sqlite3_bind_double(statement, index, value);
    public static void Bind(sqlite3_stmt statement, int index, double? value) {
        if (value is { } present) raw.sqlite3_bind_double(statement, index, present);
        else raw.sqlite3_bind_null(statement, index);
    }
    /// <summary>
    /// Only null becomes NULL; every other string is bound as text.
    /// </summary>
    public static void Bind(sqlite3_stmt statement, int index, string? value) {
        if (value is null) raw.sqlite3_bind_null(statement, index);
        else raw.sqlite3_bind_text(statement, index, value);
    }

    /// <summary>
    /// Binds a boxed value: strings as text, other convertibles under the invariant culture, anything else by string, and a null as SQLite's null.
    /// </summary>
    public static void BindObject(sqlite3_stmt statement, int index, object? value) {
        // Numbers and dates are bound as text under the invariant culture. For example, 1.5 binds
        // as "1.5" even where the current culture writes "1,5". Any conversion to a numeric type
        // is left to the column's affinity.
        switch (value) {
            case null: raw.sqlite3_bind_null(statement, index); break;
            case string text: raw.sqlite3_bind_text(statement, index, text); break;
            case IConvertible convertible: raw.sqlite3_bind_text(statement, index, convertible.ToString(CultureInfo.InvariantCulture)); break;
            // If ToString returns null, the empty text is bound instead of NULL.
            default: raw.sqlite3_bind_text(statement, index, value.ToString() ?? ""); break;
        }
    }

    #endregion

    #region lifecycle

    /// <summary>
    /// Opens a transaction on the connection and prepares the insert for the columns the players table holds.
    /// </summary>
    public PlayerDbWriter(SqliteConnection connection) {
        ArgumentNullException.ThrowIfNull(connection);
        // Handle is null while the connection is closed, so an unopened connection fails here
        // before any transaction exists.
        _handle = connection.Handle ?? throw new InvalidOperationException("The connection is not open.");
        _transaction = connection.BeginTransaction();

        // Select reads the table layout through the connection and works out which columns the
        // insert will name.
        var (columns, binders) = Select(connection);

        _binders = binders;
        // With columns [UniqueId, Name] this yields "INSERT OR REPLACE INTO players (UniqueId,
        // Name) VALUES (?, ?);". The positional ? parameters are numbered 1..n in column order, so
        // a row with an existing unique key is replaced instead of failing.
        var insert = $"INSERT OR REPLACE INTO players ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(_ => "?"))});";
        if (raw.sqlite3_prepare_v2(_handle, insert, out _insert) != raw.SQLITE_OK) throw new InvalidOperationException("Could not prepare the player insert: " + Error());
    }

    /// <summary>The rows written so far.</summary>
    public long Written { get; private set; }

    /// <summary>
    /// Runs the insert and resets the statement. The connection's open transaction takes the rows, together with whatever else is still to be
    /// written there, so <see cref="Commit"/> is what makes them a file.
    /// </summary>
    public void Add(PlayerRow row) {
        ArgumentNullException.ThrowIfNull(row);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // SQLite parameter indices start at 1, hence column + 1. Every column is rebound on each
        // call, so no value carries over from the previous row.
        for (var column = 0; column < _binders.Length; column++) _binders[column](_insert, column + 1, row);
        // A one-row insert finishes with SQLITE_DONE. Any other code, such as a constraint
        // failure, is reported with the row's id and SQLite's message.
        if (raw.sqlite3_step(_insert) != raw.SQLITE_DONE) throw new InvalidOperationException($"Could not write player {row.UniqueId}: {Error()}");
        // Reset makes the statement ready to step again. It keeps the bindings, but the next Add
        // overwrites all of them.
        raw.sqlite3_reset(_insert);
        // Counted only after a successful step.
        Written++;
    }

    public void Commit() { ObjectDisposedException.ThrowIf(_disposed, this); _transaction.Commit(); }

    /// <summary>
    /// Idempotent. It finalizes the statement and disposes the transaction, which rolls back
    /// anything not yet committed. The connection itself stays with the caller.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        raw.sqlite3_finalize(_insert);
        _transaction.Dispose();
    }

    /// <summary>
    /// The columns of <see cref="PlayerRowBinders.Columns"/> that the players table holds, in that order, with their binders. A column the table
    /// lacks is an error unless <see cref="PlayerDbSchema"/> reports it as computed.
    /// </summary>
    private static (string[] Columns, Action<sqlite3_stmt, int, PlayerRow>[] Binders) Select(SqliteConnection connection) {
        // SQLite column names are case-insensitive, so the lookup is too.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand()) {
            command.CommandText = "SELECT name FROM pragma_table_info('players');";
            using var reader = command.ExecuteReader();
            while (reader.Read()) present.Add(reader.GetString(0));
        }
        var schema = PlayerRowBinders.Columns;
        if (present.Count is 0) throw new InvalidOperationException("The database has no players table to insert into.");

        var columns = new List<string>(schema.Length);
        var selected = new List<Action<sqlite3_stmt, int, PlayerRow>>(schema.Length);
        List<string>? missing = null;
        for (var column = 0; column < schema.Length; column++) {
            // AllBinders is indexed by schema position, so this relies on Binders running parallel
            // to Columns. For example, if the schema is [A, B, C] and the table has A and C, the
            // insert names A and C and uses binders 0 and 2 as parameters 1 and 2.
            if (present.Contains(schema[column])) { columns.Add(schema[column]); selected.Add(AllBinders[column]); }
            else if (!PlayerDbSchema.IsComputedColumn(schema[column])) (missing ??= new List<string>()).Add(schema[column]);
        }
        // Collects every absent column before failing, so the message gives the full count and up
        // to five names.
        if (missing is not null) throw new InvalidOperationException("The players table is missing " + missing.Count + " column(s) the importer writes, including " + string.Join(", ", missing.Take(5)) + ". The file was built by a different schema.");
        return (columns.ToArray(), selected.ToArray());
    }

    // One binder per column of PlayerRowBinders.Columns, in the same order.
    private static readonly Action<sqlite3_stmt, int, PlayerRow>[] AllBinders = PlayerRowBinders.Binders;

    /// <summary>
    /// Reads the handle's most recent error, so it must be called straight after the failing native
    /// call.
    /// </summary>
    private string Error() => raw.sqlite3_errmsg(_handle).utf8_to_string();

    #endregion

    #region reference

    /// <summary>
    /// Writes the key/value pairs into the meta table, in a transaction of its own.
    /// </summary>
    public static void WriteMeta(SqliteConnection connection, IReadOnlyDictionary<string, string> meta) {
        // If any insert throws, disposing the uncommitted transaction rolls back every pair
        // written before it.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT OR REPLACE INTO meta (Key, Value) VALUES ($k, $v);";
        // The parameters are created once, and the loop only swaps their values.
        var key = command.CreateParameter(); key.ParameterName = "$k";
        var value = command.CreateParameter(); value.ParameterName = "$v";
        command.Parameters.Add(key);
        command.Parameters.Add(value);

        foreach (var (k, v) in meta) {
            key.Value = k;
            value.Value = v;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    #endregion

    #region helpers

    /// <summary>
    /// Writes the clubs and each club's state (division, reputation and balance), in a transaction of its own.
    /// </summary>
    public static void WriteClubs(SqliteConnection connection, IEnumerable<Club> clubs) {
        // Club rows and state rows share one transaction, so either both tables get the whole
        // batch or neither does.
        using var transaction = connection.BeginTransaction();

        using var clubCommand = connection.CreateCommand();
        clubCommand.Transaction = transaction;
        clubCommand.CommandText = """
            INSERT OR REPLACE INTO clubs (Id, Name, ShortName, NationId)
            VALUES ($id, $name, $shortName, $nationId);
            """;
        var id = clubCommand.CreateParameter(); id.ParameterName = "$id";
        var name = clubCommand.CreateParameter(); name.ParameterName = "$name";
        var shortName = clubCommand.CreateParameter(); shortName.ParameterName = "$shortName";
        var nationId = clubCommand.CreateParameter(); nationId.ParameterName = "$nationId";
        clubCommand.Parameters.AddRange([id, name, shortName, nationId]);

        using var stateCommand = connection.CreateCommand();
        stateCommand.Transaction = transaction;
        stateCommand.CommandText = """
            INSERT OR REPLACE INTO club_state
                (ClubId, DivisionId, DivisionSeason, DivisionSource, Reputation, BalanceGbp, StateSource)
            VALUES
                ($id, $divisionId, $divisionSeason, $divisionSource, $reputation, $balanceGbp, $stateSource);
            """;
        var stateClubId = stateCommand.CreateParameter(); stateClubId.ParameterName = "$id";
        var reputation = stateCommand.CreateParameter(); reputation.ParameterName = "$reputation";
        var divisionId = stateCommand.CreateParameter(); divisionId.ParameterName = "$divisionId";
        var divisionSeason = stateCommand.CreateParameter(); divisionSeason.ParameterName = "$divisionSeason";
        var divisionSource = stateCommand.CreateParameter(); divisionSource.ParameterName = "$divisionSource";
        var balanceGbp = stateCommand.CreateParameter(); balanceGbp.ParameterName = "$balanceGbp";
        // Set once because every state row written here carries the same source.
        var stateSource = stateCommand.CreateParameter(); stateSource.ParameterName = "$stateSource"; stateSource.Value = "shipped";
        stateCommand.Parameters.AddRange([stateClubId, divisionId, divisionSeason, divisionSource, reputation, balanceGbp, stateSource]);

        foreach (var club in clubs) {
            id.Value = (long)club.Id;
            name.Value = club.Name;
            shortName.Value = club.ShortName;
            // A NationId of 0 is stored as NULL. DBNull.Value is how an ADO.NET parameter carries
            // SQL NULL.
            nationId.Value = club.NationId == 0 ? DBNull.Value : club.NationId;
            clubCommand.ExecuteNonQuery();

            stateClubId.Value = (long)club.Id;
            // A missing reputation or balance becomes NULL instead of a default number.
            reputation.Value = club.Reputation is { } rating ? rating : DBNull.Value;
            balanceGbp.Value = club.BalanceGbp is { } balance ? balance : DBNull.Value;
            // Both branches assign all three division parameters. The parameters keep their last
            // values, so a club without a division would otherwise inherit the previous club's
            // division.
            if (club.Division is { } division) {
                divisionId.Value = (long)division.CompetitionId;
                divisionSeason.Value = division.Season;
                divisionSource.Value = "pl_hist_dt.dat";
            }
            else {
                divisionId.Value = DBNull.Value;
                divisionSeason.Value = DBNull.Value;
                divisionSource.Value = DBNull.Value;
            }
            // The club row is written before its state row for every club.
            stateCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Writes each nation's transfer value bands, one row per band, in a transaction of its own.
    /// </summary>
    public static void WriteNationTransferValueBands(SqliteConnection connection, IEnumerable<NationTransferValueLadder> ladders) {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(ladders);

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR REPLACE INTO nation_transfer_value_band (NationId, BandIndex, AmountGbp)
            VALUES ($nationId, $bandIndex, $amountGbp);
            """;
        var nationId = command.CreateParameter(); nationId.ParameterName = "$nationId";
        var bandIndex = command.CreateParameter(); bandIndex.ParameterName = "$bandIndex";
        var amountGbp = command.CreateParameter(); amountGbp.ParameterName = "$amountGbp";
        command.Parameters.AddRange([nationId, bandIndex, amountGbp]);

        // A ladder with no amounts writes no rows. All bands of a ladder share one NationId value.
        foreach (var ladder in ladders) {
            nationId.Value = ladder.NationId;
            for (var index = 0; index < ladder.AmountsGbp.Count; index++) {
                // The stored band index comes from BandAt, not from the loop position itself.
                bandIndex.Value = ladder.BandAt(index);
                amountGbp.Value = ladder.AmountsGbp[index];
                command.ExecuteNonQuery();
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Writes the competitions, in a transaction of its own.
    /// </summary>
    public static void WriteCompetitions(SqliteConnection connection, IEnumerable<Competition> competitions) {
        // Unlike clubs, every competition value is passed through unchanged, with no mapping of
        // zero or missing values to NULL.
        using var transaction = connection.BeginTransaction();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR REPLACE INTO competitions
                (Id, Ordinal, Name, ShortName, Code, Reputation, Tier, NationId)
            VALUES ($id, $ordinal, $name, $shortName, $code, $reputation, $tier, $nationId);
            """;
        var id = command.CreateParameter(); id.ParameterName = "$id";
        var ordinal = command.CreateParameter(); ordinal.ParameterName = "$ordinal";
        var name = command.CreateParameter(); name.ParameterName = "$name";
        var shortName = command.CreateParameter(); shortName.ParameterName = "$shortName";
        var code = command.CreateParameter(); code.ParameterName = "$code";
        var reputation = command.CreateParameter(); reputation.ParameterName = "$reputation";
        var tier = command.CreateParameter(); tier.ParameterName = "$tier";
        var nationId = command.CreateParameter(); nationId.ParameterName = "$nationId";
        command.Parameters.AddRange([id, ordinal, name, shortName, code, reputation, tier, nationId]);

        foreach (var competition in competitions) {
            id.Value = (long)competition.Id;
            ordinal.Value = competition.Ordinal;
            name.Value = competition.Name;
            shortName.Value = competition.ShortName;
            code.Value = competition.Code;
            reputation.Value = competition.Reputation;
            tier.Value = competition.Tier;
            nationId.Value = competition.NationId;
            // Written per competition inside the open transaction; nothing is visible to others
            // until the commit below.
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    #endregion
}
