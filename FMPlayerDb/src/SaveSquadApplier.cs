using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>Writes the club squads read from a save into the database, replacing whatever was there. Nothing is merged.</summary>
public sealed class SaveSquadApplier
{
    /// <returns>The number of managed clubs, the number of squads written and the number of squad player rows inserted.</returns>
    public SaveSquadImportResult Apply(string decompressedSavePath, string databasePath, SaveHeader header, string? clientDbPath = null, PersonIndexTable? index = null, SaveSquadScan? scan = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(decompressedSavePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(header);

        using var save = new MappedFile(decompressedSavePath);
        using var clientDb = clientDbPath is not null && File.Exists(clientDbPath) ? new MappedFile(clientDbPath) : null;
        var clubTable = clientDb is null ? null : ClubTable.Build(clientDb);

        using var connection = BuildConnection.Open(databasePath);
        var squads = SaveSquadReader.Read(save, header, clubTable, ReadClubByUid(connection), index, scan);
        // The squad reader may have received a null index; from here one index is built and shared
        // by the availability, tactic and dynamics reads.
        index ??= PersonIndexTable.Build(save);
        // All save reads for the squads finish before the transaction begins; only the tactic and
        // dynamics reads run inside it.
        var availability = ReadAvailability(save, index, squads);

        // Every write below shares this transaction, so a failure in any step disposes it
        // uncommitted and the old squads, tactics and dynamics stay as they were.
        using var transaction = connection.BeginTransaction();
        // The import replaces the old squads rather than merging into them, so the tables are
        // emptied first.
        Clear(connection, transaction);
        // The column must exist before the link insert first executes. The ALTER runs inside the
        // transaction, so a rollback also undoes it.
        AddAvailabilityColumn(connection, transaction);

        using var upsertSquad = connection.CreateCommand();
        upsertSquad.Transaction = transaction;
        upsertSquad.CommandText = """
            INSERT INTO save_squads
                (CareerId, ManagerName, ManagedClubId, ManagedClubName, ManagedClubShortName,
                 TeamCode, TeamOrder, BucketKey, DisplayName, PlayerCount)
            VALUES
                ($career, $manager, $clubId, $clubName, $clubShort,
                 $teamCode, $teamOrder, $bucket, $display, $count)
            RETURNING Id;
            """;
        var career = AddParameter(upsertSquad, "$career");
        var manager = AddParameter(upsertSquad, "$manager");
        var clubId = AddParameter(upsertSquad, "$clubId");
        var clubName = AddParameter(upsertSquad, "$clubName");
        var clubShort = AddParameter(upsertSquad, "$clubShort");
        var teamCode = AddParameter(upsertSquad, "$teamCode");
        var teamOrder = AddParameter(upsertSquad, "$teamOrder");
        var bucket = AddParameter(upsertSquad, "$bucket");
        var display = AddParameter(upsertSquad, "$display");
        var count = AddParameter(upsertSquad, "$count");

        using var link = connection.CreateCommand();
        link.Transaction = transaction;
        link.CommandText = """
            INSERT OR IGNORE INTO save_squad_players (SquadId, UniqueId, TeamCode, BucketKey, AvailableForTeamCode)
            VALUES ($squadId, $uid, $teamCode, $bucket, $available);
            """;
        var squadId = AddParameter(link, "$squadId");
        var uid = AddParameter(link, "$uid");
        var linkTeamCode = AddParameter(link, "$teamCode");
        var linkBucket = AddParameter(link, "$bucket");
        var linkAvailable = AddParameter(link, "$available");

        int squadCount = 0, inserted = 0;
        foreach (var club in squads)
        {
            foreach (var team in club.Teams)
            {
                career.Value = club.CareerId;
                manager.Value = club.ManagerName;
                clubId.Value = club.ManagedClubId;
                clubName.Value = club.ManagedClubName;
                clubShort.Value = club.ManagedClubShortName;
                teamCode.Value = team.TeamCode;
                teamOrder.Value = team.TeamOrder;
                bucket.Value = team.BucketKey;
                display.Value = team.DisplayName;
                count.Value = team.PlayerUids.Count;
                long id = (long)(upsertSquad.ExecuteScalar() ?? 0L);
                squadCount++;

                squadId.Value = id;
                linkTeamCode.Value = team.TeamCode;
                linkBucket.Value = team.BucketKey;
                foreach (uint uniqueId in team.PlayerUids)
                {
                    uid.Value = uniqueId;
                    // NULL means no agreed importance was found for the player; 0 means one was
                    // found without a team.
                    linkAvailable.Value = availability.TryGetValue(uniqueId, out long ability) ? ability : DBNull.Value;
                    // INSERT OR IGNORE reports 0 for a skipped row, so inserted counts only rows
                    // actually written and can be lower than the sum of PlayerCount.
                    inserted += link.ExecuteNonQuery();
                }
            }
        }
        WriteTactics(connection, transaction, SaveTacticReader.ReadManaged(save, squads, index));
        WriteSquadDynamics(connection, transaction, SaveSquadDynamicsReader.ReadManaged(save, squads, index));
        transaction.Commit();
        // squads.Count counts managed clubs, including any club with no teams.
        return new SaveSquadImportResult(squads.Count, squadCount, inserted);
    }

    /// <summary>The team code each squad player is available for, taken from the agreed importance of the player's live record.</summary>
    private static Dictionary<uint, long> ReadAvailability(MappedFile save, PersonIndexTable index, IReadOnlyList<SaveClubSquads> squads)
    {
        // A player listed in several teams appears once here, so the live records are scanned once
        // for all of them.
        var wanted = squads.SelectMany(c => c.Teams).SelectMany(t => t.PlayerUids).ToHashSet();
        var result = new Dictionary<uint, long>();
        // With no squad players the live records are not read at all.
        if (wanted.Count == 0)
            return result;
        foreach (var live in LiveRecordReader.Read(save, index))
        {
            if (live.Uid is not { } uniqueId || !wanted.Contains(uniqueId))
                continue;
            if (AgreedImportanceReader.Read(save, live, index) is { } agreed)
                result[uniqueId] = agreed.AvailableForTeam ?? 0;
        }
        return result;
    }

    private static void AddAvailabilityColumn(SqliteConnection connection, SqliteTransaction transaction)
    {
        // Older databases predate this column.
        using var check = connection.CreateCommand();
        check.Transaction = transaction;
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('save_squad_players') WHERE name = 'AvailableForTeamCode';";
        if (Convert.ToInt64(check.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0)
            return;
        using var alter = connection.CreateCommand();
        alter.Transaction = transaction;
        alter.CommandText = "ALTER TABLE save_squad_players ADD COLUMN AvailableForTeamCode INTEGER;";
        alter.ExecuteNonQuery();
    }

    private static void WriteTactics(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<SavedTactic> tactics)
    {
        // Replace everything: a deleted formation is gone from the save, and a
        // stale row would keep it alive forever.
        using (var ddl = connection.CreateCommand())
        {
            ddl.Transaction = transaction;
            ddl.CommandText = """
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
                );DELETE FROM save_tactic_slots; DELETE FROM save_tactics;
                """;
            // All the statements in this command run in order. Slots are deleted before the
            // tactics they belong to.
            ddl.ExecuteNonQuery();
        }
        using var insertTactic = connection.CreateCommand();
        insertTactic.Transaction = transaction;
        insertTactic.CommandText = "INSERT INTO save_tactics (TacticIndex, Name, TeamInstructionsLow, TeamInstructionsHigh) VALUES ($t, $n, $lo, $hi);";
        var tacticIndex = AddParameter(insertTactic, "$t");
        var tacticName = AddParameter(insertTactic, "$n");
        var instructionsLow = AddParameter(insertTactic, "$lo");
        var instructionsHigh = AddParameter(insertTactic, "$hi");
        using var insertSlot = connection.CreateCommand();
        insertSlot.Transaction = transaction;
        insertSlot.CommandText = """
            INSERT INTO save_tactic_slots
                (TacticIndex, Slot, InPossessionPosition, InPossessionRole, InPossessionInstructions,
                 OutOfPossessionPosition, OutOfPossessionRole, OutOfPossessionInstructions, OutOfPossessionSlot)
            VALUES ($t, $s, $ipp, $ipr, $ipi, $opp, $opr, $opi, $map);
            """;
        var slotTactic = AddParameter(insertSlot, "$t");
        var slot = AddParameter(insertSlot, "$s");
        var inPos = AddParameter(insertSlot, "$ipp");
        var inRole = AddParameter(insertSlot, "$ipr");
        var inInstr = AddParameter(insertSlot, "$ipi");
        var outPos = AddParameter(insertSlot, "$opp");
        var outRole = AddParameter(insertSlot, "$opr");
        var outInstr = AddParameter(insertSlot, "$opi");
        var outSlot = AddParameter(insertSlot, "$map");
        foreach (var tactic in tactics)
        {
            tacticIndex.Value = tactic.Index;
            tacticName.Value = tactic.Name;
            // SQLite integers are signed 64-bit, hence the cast to long before storing.
            instructionsLow.Value = (long)tactic.TeamInstructionsLow;
            instructionsHigh.Value = (long)tactic.TeamInstructionsHigh;
            // A repeated tactic Index breaks the primary key, and the whole import rolls back.
            insertTactic.ExecuteNonQuery();
            for (int s = 0; s < tactic.Slots.Count; s++)
            {
                var row = tactic.Slots[s];
                slotTactic.Value = tactic.Index;
                // The slot number is the position in the list, so a tactic with n slots gets Slot
                // 0 to n-1.
                slot.Value = s;
                inPos.Value = (long)row.InPossessionPosition;
                inRole.Value = (long)row.InPossessionRole;
                inInstr.Value = (long)row.InPossessionInstructions;
                outPos.Value = (long)row.OutOfPossessionPosition;
                outRole.Value = (long)row.OutOfPossessionRole;
                outInstr.Value = (long)row.OutOfPossessionInstructions;
                outSlot.Value = row.OutOfPossessionSlot;
                insertSlot.ExecuteNonQuery();
            }
        }
    }

    /// <summary>One row per person the dynamics describe, replacing the previous rows.</summary>
    private static void WriteSquadDynamics(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<SquadDynamicsRow> rows)
    {
        using (var ddl = connection.CreateCommand())
        {
            ddl.Transaction = transaction;
            ddl.CommandText = """
                CREATE TABLE IF NOT EXISTS save_squad_dynamics (
                    UniqueId                     INTEGER PRIMARY KEY,
                    TeamCode                     INTEGER NOT NULL,
                    SocialGroup                  INTEGER,               -- 0 core, 1 A, 2 B, 3 other
                    GroupPosition                INTEGER,               -- FM's order within the group, from 0
                    Influence                    INTEGER,               -- FM's hierarchy total; tiers are by rank of it
                    Factors                      TEXT,                  -- the fifteen factor values, comma-separated
                    ComputedOn                   TEXT                   -- the day FM last computed the groups
                );DELETE FROM save_squad_dynamics;
                """;
            ddl.ExecuteNonQuery();
        }
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO save_squad_dynamics (UniqueId, TeamCode, SocialGroup, GroupPosition, Influence, Factors, ComputedOn) VALUES ($uid, $team, $group, $position, $influence, $factors, $computed);";
        var uid = AddParameter(insert, "$uid");
        var team = AddParameter(insert, "$team");
        var group = AddParameter(insert, "$group");
        var position = AddParameter(insert, "$position");
        var influence = AddParameter(insert, "$influence");
        var factors = AddParameter(insert, "$factors");
        var computed = AddParameter(insert, "$computed");
        foreach (var row in rows)
        {
            // UniqueId is the primary key, so a person listed twice throws and rolls back the
            // import.
            uid.Value = (long)row.UniqueId;
            team.Value = (long)row.TeamCode;
            // The object cast gives both sides of ?? one type; a missing value is stored as NULL.
            group.Value = row.SocialGroup ?? (object)DBNull.Value;
            position.Value = row.GroupPosition ?? (object)DBNull.Value;
            influence.Value = row.Influence ?? (object)DBNull.Value;
            factors.Value = SaveSquadDynamicsReader.FactorText(row.Factors) ?? (object)DBNull.Value;
            computed.Value = SaveSquadDynamicsReader.DateText(row.ComputedOn) ?? (object)DBNull.Value;
            insert.ExecuteNonQuery();
        }
    }

    private static Dictionary<uint, uint> ReadClubByUid(SqliteConnection connection)
    {
        // Loanees count for the club they are on loan at, where the column exists.
        var result = new Dictionary<uint, uint>(capacity: 400_000);
        using var probe = connection.CreateCommand();
        probe.CommandText = "SELECT COUNT(*) FROM pragma_table_info('players') WHERE name = 'LoanClubId';";
        // COALESCE takes the loan club when one is set and otherwise the owning club.
        string owner = Convert.ToInt64(probe.ExecuteScalar()) > 0 ? "COALESCE(LoanClubId, ClubId)" : "ClubId";
        using var lookup = connection.CreateCommand();
        // Only one of two fixed column expressions is spliced in here. The > 0 test leaves out
        // players with no club or a NULL club.
        lookup.CommandText = $"SELECT UniqueId, {owner} FROM players WHERE {owner} > 0";
        using var reader = lookup.ExecuteReader();
        while (reader.Read())
            result[(uint)reader.GetInt64(0)] = (uint)reader.GetInt64(1);
        return result;
    }

    private static void Clear(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Player rows refer to squads by SquadId, so they are deleted first.
        command.CommandText = "DELETE FROM save_squad_players;";
        command.ExecuteNonQuery();
        command.CommandText = "DELETE FROM save_squads;";
        command.ExecuteNonQuery();
    }

    private static SqliteParameter AddParameter(SqliteCommand command, string name)
    {
        // The value is left unset; every caller sets Value before each execute.
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        command.Parameters.Add(parameter);
        return parameter;
    }
}
