using System.Data.Common;
using System.Globalization;
using System.Linq;
using DuckDB.NET.Data;
using FMDatabase.Save;
using FMPlayerDb.DuckDb;

namespace FMPlayerDb.Pages;

/// <summary>
/// Files the current save's saved tactics — the managed club's own squad tactics, as
/// FM stored them — into save-layer tables while the import reads the save (PRINCIPLE #17).
/// The viewer only ever reads the database.
///
/// <para>
/// The managed club's first-team roster is read first. When it yields no tactic, the
/// whole roster held in the save-layer table is read instead, rather than filing nothing.
/// </para>
///
/// <para>
/// The refresh is skipped when the table already holds exactly what was read, so a
/// reload costs the read but not a rewrite, and the decision rests on the content rather
/// than on the date (PRINCIPLE #4). Existing rows are refilled when the content differs
/// (PRINCIPLE #5).
/// </para>
/// </summary>
public static class SaveTacticRefresh
{
    /// <summary>
    /// Reads the managed squad's saved tactics and files them. Returns true when the
    /// table was rewritten, false when it already matched or nothing was read.
    /// </summary>
    public static bool Refresh(
        string databasePath,
        DecompressedSave save)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(save);

        // The connection is disposed on every return, including the ones where nothing is written.
        using var connection = DuckCareer.OpenForWrite(databasePath);
        // Without the roster table there is nothing to be the managed club's own
        // squad, so there is nothing to file.
        if (!DuckCareer.TableExists(connection, "save_squad_players"))
        {
            return false;
        }

        // The main club comes first; if its own roster holds no tactic, the whole
        // roster is read instead. Players are found in the save by their rows.
        var firstTeamRows = ManagedUids(connection, firstTeamOnly: true)
            .Select(uid => save.Index.RowOf(uid))
            .OfType<uint>()
            .ToHashSet();
        // ReadManaged is not called with an empty set. No first-team rows means no tactics, which
        // sends the read to the whole roster.
        IReadOnlyList<SavedTactic> tactics = firstTeamRows.Count > 0
            ? SaveTacticReader.ReadManaged(save.File, firstTeamRows)
            : Array.Empty<SavedTactic>();
        // Reached when the first team had no rows in the save or its rows held no tactic.
        if (tactics.Count == 0)
        {
            var rosterRows = ManagedUids(connection, firstTeamOnly: false)
                .Select(uid => save.Index.RowOf(uid))
                .OfType<uint>()
                .ToHashSet();
            tactics = SaveTacticReader.ReadManaged(save.File, rosterRows);
        }
        // Nothing read leaves any existing tactic tables exactly as they were.
        if (tactics.Count == 0)
        {
            return false;
        }

        // Skip the rewrite when the table already holds exactly what was read: a
        // reload costs the read but not a rewrite (PRINCIPLE #4).
        if (DuckCareer.TableExists(connection, "save_tactics")
            && DuckCareer.TableExists(connection, "save_tactic_slots")
            && Fingerprint(Stored(connection)) == Fingerprint(Rows(tactics)))
        {
            // Both tables must exist before comparing. The stored lines and the read lines use the
            // same order, field order, separator and invariant formatting, so equal content gives
            // equal strings.
            return false;
        }

        Replace(connection, tactics);
        return true;
    }

    /// <summary>
    /// A team's roster of UniqueIds in the save-layer table. <paramref name="firstTeamOnly"/>
    /// restricts it to the managed club's own main roster; otherwise the whole roster.
    /// </summary>
    private static List<uint> ManagedUids(DbConnection connection, bool firstTeamOnly)
    {
        using var command = connection.CreateCommand();
        command.CommandText = firstTeamOnly && DuckCareer.TableExists(connection, "save_squads")
            ? """
              SELECT DISTINCT p.UniqueId FROM save_squad_players p JOIN save_squads s ON s.Id = p.SquadId WHERE s.TeamOrder = 0;
              """
            : "SELECT DISTINCT UniqueId FROM save_squad_players;";
        using var reader = command.ExecuteReader();
        var uids = new List<uint>();
        while (reader.Read())
        {
            uids.Add((uint)Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture));
        }
        return uids;
    }

    private const string TacticSlotsSql = """
        SELECT TacticIndex, Slot, InPossessionPosition, InPossessionRole, InPossessionInstructions,
               OutOfPossessionPosition, OutOfPossessionRole, OutOfPossessionInstructions, OutOfPossessionSlot
        FROM save_tactic_slots ORDER BY TacticIndex, Slot;
        """;

    /// <summary>
    /// A database's tactics, then their slots, as comparable lines, in the order the
    /// tables are read.
    /// </summary>
    private static IEnumerable<string> Stored(DbConnection connection)
    {
        const string sql = """
            SELECT TacticIndex, Name, TeamInstructionsLow, TeamInstructionsHigh FROM save_tactics ORDER BY TacticIndex;
            """;

        // Tactics are read first, then slots, the same order Rows yields.
        foreach (var query in new[] { sql, TacticSlotsSql })
        {
            using var command = connection.CreateCommand();
            command.CommandText = query;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var fields = new string[reader.FieldCount];
                for (var position = 0; position < fields.Length; position++)
                {
                    fields[position] = Convert.ToString(
                        reader.GetValue(position), CultureInfo.InvariantCulture) ?? string.Empty;
                }
                yield return string.Join('|', fields);
            }
        }
    }

    /// <summary>A set of tactics as the same comparable lines <see cref="Stored"/> yields.</summary>
    private static IEnumerable<string> Rows(IReadOnlyList<SavedTactic> tactics)
    {
        // Ordered by Index to match ORDER BY TacticIndex in the stored query.
        foreach (var tactic in tactics.OrderBy(t => t.Index))
        {
            // Values are cast to long exactly as Replace stores them in BIGINT columns, so both
            // sides print the same digits.
            yield return Join(
                tactic.Index,
                tactic.Name,
                (long)tactic.TeamInstructionsLow,
                (long)tactic.TeamInstructionsHigh);
        }

        // Slots follow every tactic, ordered by tactic and then by list position, matching ORDER
        // BY TacticIndex, Slot.
        foreach (var tactic in tactics.OrderBy(t => t.Index))
        {
            for (var slot = 0; slot < tactic.Slots.Count; slot++)
            {
                var detail = tactic.Slots[slot];
                yield return Join(
                    tactic.Index,
                    slot,
                    (long)detail.InPossessionPosition,
                    (long)detail.InPossessionRole,
                    (long)detail.InPossessionInstructions,
                    (long)detail.OutOfPossessionPosition,
                    (long)detail.OutOfPossessionRole,
                    (long)detail.OutOfPossessionInstructions,
                    detail.OutOfPossessionSlot);
            }
        }
    }

    /// <summary>
    /// Lines are joined with '\n'. An empty sequence gives the empty string.
    /// </summary>
    private static string Fingerprint(IEnumerable<string> lines) => string.Join('\n', lines);

    private static void Replace(DbConnection connection, IReadOnlyList<SavedTactic> tactics)
    {
        // Created only if absent, so the first refresh of a database can insert into them.
        const string createTactics = """
            CREATE TABLE IF NOT EXISTS save_tactics (
                TacticIndex                  INTEGER PRIMARY KEY,
                Name                         TEXT NOT NULL,
                TeamInstructionsLow          BIGINT NOT NULL,
                TeamInstructionsHigh         BIGINT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS save_tactic_slots (
                TacticIndex                  INTEGER NOT NULL,
                Slot                         INTEGER NOT NULL,      -- 0..10
                InPossessionPosition         BIGINT NOT NULL,
                InPossessionRole             BIGINT NOT NULL,
                InPossessionInstructions     BIGINT NOT NULL,
                OutOfPossessionPosition      BIGINT NOT NULL,
                OutOfPossessionRole          BIGINT NOT NULL,
                OutOfPossessionInstructions  BIGINT NOT NULL,
                OutOfPossessionSlot          INTEGER NOT NULL,      -- FM's IP->OOP slot map; 255 = none
                PRIMARY KEY (TacticIndex, Slot)
            );
            """;

        const string insertTactic = """
            INSERT INTO save_tactics (TacticIndex, Name, TeamInstructionsLow, TeamInstructionsHigh) VALUES ($t, $n, $lo, $hi);
            """;
        const string insertSlot = """
            INSERT INTO save_tactic_slots
                (TacticIndex, Slot, InPossessionPosition, InPossessionRole, InPossessionInstructions,
                 OutOfPossessionPosition, OutOfPossessionRole, OutOfPossessionInstructions, OutOfPossessionSlot)
            VALUES ($t, $s, $ipp, $ipr, $ipi, $opp, $opr, $opi, $map);
            """;

        // Table creation runs before, and outside, the transaction.
        Execute(connection, createTactics);

        // The delete and the inserts form one unit. An exception before Commit disposes the
        // transaction uncommitted, so it is rolled back and the old rows remain.
        using var transaction = connection.BeginTransaction();
        Execute(connection, "DELETE FROM save_tactic_slots;");
        Execute(connection, "DELETE FROM save_tactics;");

        // Two tactics sharing an Index would break the save_tactics primary key, which rolls the
        // whole replace back.
        foreach (var tactic in tactics)
        {
            Execute(
                connection, insertTactic,
                ("t", tactic.Index),
                ("n", tactic.Name),
                ("lo", (long)tactic.TeamInstructionsLow),
                ("hi", (long)tactic.TeamInstructionsHigh));

            // Slot is the position in the list, from 0, matching the slot numbering Rows uses for
            // the fingerprint.
            for (var slot = 0; slot < tactic.Slots.Count; slot++)
            {
                var detail = tactic.Slots[slot];
                Execute(
                    connection, insertSlot,
                    ("t", tactic.Index),
                    ("s", slot),
                    ("ipp", (long)detail.InPossessionPosition),
                    ("ipr", (long)detail.InPossessionRole),
                    ("ipi", (long)detail.InPossessionInstructions),
                    ("opp", (long)detail.OutOfPossessionPosition),
                    ("opr", (long)detail.OutOfPossessionRole),
                    ("opi", (long)detail.OutOfPossessionInstructions),
                    ("map", detail.OutOfPossessionSlot));
            }
        }

        transaction.Commit();
    }

    private static void Execute(
        DbConnection connection,
        string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Names are given without the '$' the SQL text uses.
            command.Parameters.Add(new DuckDBParameter(name, value));
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses invariant formatting, and a null value becomes an empty field. For example, Join(3,
    /// "Name", 17L, 0L) gives "3|Name|17|0".
    /// </summary>
    internal static string Join(params object[] values)
        => string.Join('|', values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
}
