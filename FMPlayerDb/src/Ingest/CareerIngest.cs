/*
 * Runs an ingest over the working database in a fixed order: it reads the players rows once,
 * resolves each to a holder, stamps holder ids into players and the season tables, then repairs
 * and trims players before it writes the holders. The `assigned` map (UniqueId to HolderId) and
 * the resolver's in-memory holders are shared by every later step. Several steps depend on what
 * the previous ones wrote. Identity filling must come before moving unidentified players, and the
 * snapshot, reattribution and managed-club figures all read the players table after those changes.
 * Temp tables pass bulk data from C# into SQL through appenders.
 */
using DuckDB.NET.Data;
using FMPlayerDb.Ingest.Holders;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;

namespace FMPlayerDb.Ingest;

/// <summary>
/// Updates a career file from the save layer. Each player row is assigned a holder, the
/// holders are stamped through the season tables, fields are filled from the prior
/// database when one is attached, identities are carried forward to players the save did
/// not locate, players never identified are moved aside, season rows take the player's
/// current club and nation, and the managed club's figures are written to meta.
///
/// Runs as one transaction unless the working file belongs to a save file.
/// </summary>
public static class CareerIngest
{
    private const string PlaceholderPrefix = "Newgen ";

    /// <summary>
    /// One players row as ReadRows returns it. The club fields already prefer the loan club over
    /// the parent club.
    /// </summary>
    private sealed record LayerRow(
        long UniqueId, bool BioLocated, DateOnly? DateOfBirth,
        long? FirstNameId, long? SurnameId, int PotentialAbility, bool IsGoalkeeper, long Gender,
        string? Name, string? FirstName, string? Surname, string? CommonName, string? FullBirthName,
        long? NationId, string? Nation, string? NationName, string? NationCode,
        long? HeightCm, long? TraitMask, long? TraitCount, string? Traits,
        long? ClubId, string? Club, string? ClubName,
        long? CurrentAbility, string? PositionSummary)
    {
        /// <summary>
        /// The birth date and name ids are passed on only when the save located the player's bio,
        /// so unlocated rows resolve on the remaining fields. Gender 1 maps to false, 2 to true,
        /// and any other value to null. UniqueId is cast to uint to match the resolver's key type.
        /// </summary>
        public HolderSighting ToSighting(DateOnly gameDate) => new(
            (uint)UniqueId, gameDate,
            BioLocated ? DateOfBirth : null,
            BioLocated ? FirstNameId : null, BioLocated ? SurnameId : null,
            PotentialAbility, IsGoalkeeper,
            Gender switch { 1 => false, 2 => true, _ => null },
            Name);
    }

    public static IngestResult Run(string workingPath, IngestOptions options,
                                   CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingPath);
        ArgumentNullException.ThrowIfNull(options);
        // Mark restarts the clock after each entry, so each step records its own duration rather
        // than a running total. For example, open after 5 ms and read 12 ms later gives (open, 5
        // ms) and (read, 12 ms).
        var steps = new List<(string Step, TimeSpan Elapsed)>();
        var clock = Stopwatch.StartNew();
        void Mark(string step)
        {
            steps.Add((step, clock.Elapsed));
            clock.Restart();
        }

        using var connection = DuckBuild.Open(workingPath);
        var attached = false;
        // The prior database is attached only when a path is given and the file exists. Otherwise
        // the fill step is skipped and PriorRefusal reports "there is no prior".
        if (options.PriorPath is { } prior && File.Exists(prior))
        {
            // The path is embedded in a SQL string literal, so backslashes become forward slashes
            // and single quotes are doubled; a folder named O'Neil becomes O''Neil.
            var escaped = Path.GetFullPath(prior).Replace('\\', '/').Replace("'", "''");
            DuckBuild.Execute(connection, $"ATTACH '{escaped}' AS prior (READ_ONLY);");
            attached = true;
        }

        // The finally block detaches the prior even when a step throws or the run is cancelled.
        try
        {
            // When the working file belongs to a save file, the transaction is null and every
            // helper runs its commands without one. Each helper accepts a null transaction for
            // this case.
            using var transaction = DuckBuild.SaveFileOf(workingPath) is not null ? null : connection.BeginTransaction();
            Mark("open");

            var rows = ReadRows(connection, transaction);
            Mark("read");

            // ReadRows sorts by UniqueId, so the resolver sees rows in the same order on every run
            // over the same layer.
            var resolver = new HolderResolver(options.Holders);
            var assigned = new Dictionary<long, long>(rows.Count);
            int minted = 0, matched = 0, conflicts = 0;
            foreach (var row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var resolution = resolver.Resolve(row.ToSighting(options.GameDate));
                // Each row counts as either minted or matched, so minted plus matched equals
                // rows.Count. Conflicts overlap both counts.
                assigned[row.UniqueId] = resolution.HolderId;
                if (resolution.IsNew) minted++; else matched++;
                if (resolution.Conflict) conflicts++;
            }
            Mark("resolve");

            // The stamped players.HolderId is needed later: RefreshOwnSnapshot joins on it, and
            // MoveUnidentified copies it into unidentified_players.
            StampHolders(connection, transaction, assigned, resolver, Mark);
            // This changes only the in-memory holder objects. They reach storage through
            // HolderStore.Write just before commit.
            RecordHolderRows(resolver, rows, assigned, options.GameDate);

            var locatorCounts = LocatorFillCounts.None;
            string? locatorNotApplied = attached ? null : "there is no prior";
            if (attached)
            {
                // Fill returns the fill counts and a refusal reason. The reason may replace the
                // null set above.
                var filled = LocatorMerge.Fill(connection, transaction, options.CareerId, options.GameDate);
                locatorCounts = filled.Item1;
                locatorNotApplied = filled.Item2;
            }
            Mark("fill");

            // This runs before MoveUnidentified, so an unlocated player whose holder has an
            // identity is filled here and is not a move candidate.
            var identities = FillIdentities(connection, transaction, resolver, assigned, options.GameDate);
            Mark("identities");

            var set = MoveUnidentified(connection, transaction, resolver, assigned, options.GameDate);
            Mark("unidentified");
            // The identity count is folded into the fill counts with a with-expression, so the
            // other fill figures stay as Fill reported them.
            locatorCounts = locatorCounts with { Identities = identities };

            // This runs after the moves and the identity fill. Season rows of moved players no
            // longer match a players row and are left alone, and nations reflect carried
            // identities.
            var reattributed = ReattributeSeasonRows(connection, transaction);
            Mark("reattribute");

            // The snapshot runs after the fills, so the copied values include carried identities.
            RefreshOwnSnapshot(connection, transaction, options.GameDate);
            Mark("snapshot");

            // This runs after unidentified players were deleted from players, so they are not
            // counted in the squad size.
            RecomputeManagedClub(connection, transaction);
            DuckSchema.RefreshWeightColumn(connection);
            Mark("weight");

            // Holders are written last, inside the transaction. An exception at any earlier step
            // leaves the transaction uncommitted when it is disposed.
            HolderStore.Write(connection, resolver.Holders, transaction);
            transaction?.Commit();
            Mark("holders");

            // Players is the number of rows read minus those moved to unidentified_players.
            return new IngestResult(
                Players: rows.Count - set,
                NewHolders: minted, MatchedHolders: matched, Conflicts: conflicts,
                Fills: locatorCounts, PriorRefusal: locatorNotApplied,
                Unidentified: set,
                StatRowsReattributed: reattributed,
                Holders: resolver.Holders.ToList())
            {
                Steps = steps
            };
        }
        finally
        {
            if (attached)
                DuckBuild.Execute(connection, "DETACH prior;");
        }
    }

    /// <summary>
    /// Copies the players' current values into this save's rows of
    /// player_season_attributes, for every column the two tables share apart from the keys.
    /// </summary>
    private static void RefreshOwnSnapshot(DuckDBConnection connection,
                                           DbTransaction? transaction, DateOnly gameDate)
    {
        // An empty column list means there is no snapshot table to refresh.
        var snapshot = LocatorMerge.ReadColumns(connection, transaction, "main", "player_season_attributes");
        if (snapshot.Count == 0) return;

        // The key and join columns are excluded, so the UPDATE never rewrites the columns it
        // matches on.
        string[] notCopied = ["PlayerUniqueId", "HolderId", "Season", "GameDate", "UniqueId"];
        var columns = LocatorMerge.ReadColumns(connection, transaction, "main", "players")
                                  .Where(c => snapshot.Contains(c)
                                           && !notCopied.Contains(c, StringComparer.OrdinalIgnoreCase))
                                  .ToArray();
        if (columns.Length == 0) return;

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Column names are double-quoted because they come from the schema. Only rows stamped with
        // this game date are changed; earlier seasons keep their values.
        command.CommandText =
            "UPDATE player_season_attributes\n" +
            "   SET " + string.Join(", ", columns.Select(c => $"\"{c}\" = p.\"{c}\"")) + "\n" +
            "  FROM players AS p\n" +
            " WHERE p.UniqueId = player_season_attributes.PlayerUniqueId\n" +
            "   AND p.HolderId = player_season_attributes.HolderId\n" +
            "   AND player_season_attributes.GameDate = $date;";
        // The date is formatted invariantly as yyyy-MM-dd, the same text form this class writes
        // for FirstSeen.
        DuckParameters.AddNamed(command.Parameters, "$date", gameDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    private static List<LayerRow> ReadRows(DuckDBConnection connection, DbTransaction? transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The loan club id takes precedence over the parent club id and is kept only when
        // positive, otherwise NULL. For example, ClubId 50 with LoanClubId 70 gives 70 with the
        // loan names, and ClubId 0 with no loan gives NULL. The name columns are not nulled when
        // the id is 0.
        command.CommandText =
            "SELECT UniqueId, SaveBioLocated, DateOfBirth, FirstNameId, SurnameId,\n" +
            "       PotentialAbility, IsGoalkeeper, Gender, Name, FirstName, Surname, CommonName, FullBirthName,\n" +
            "       NationId, Nation, NationName, NationCode, HeightCm, TraitMask, TraitCount, Traits,\n" +
            "       CASE WHEN COALESCE(LoanClubId, ClubId) > 0 THEN COALESCE(LoanClubId, ClubId) END,\n" +
            "       CASE WHEN LoanClubId IS NULL THEN Club ELSE LoanClub END,\n" +
            "       CASE WHEN LoanClubId IS NULL THEN ClubName ELSE LoanClubName END,\n" +
            "       CurrentAbility, PositionSummary\n" +
            "  FROM players ORDER BY UniqueId;";
        var rows = new List<LayerRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // These local helpers map NULL to null, so missing values never throw on read.
            string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
            long? Num(int i) => reader.IsDBNull(i) ? null : reader.GetInt64(i);

            // A birth date that is not exactly yyyy-MM-dd becomes null rather than failing the
            // run.
            var born = Text(2);
            // BioLocated and IsGoalkeeper are true only for the value 1, so NULL counts as false.
            // A NULL PotentialAbility or Gender becomes 0.
            rows.Add(new LayerRow(
                UniqueId: reader.GetInt64(0),
                BioLocated: Num(1) == 1,
                DateOfBirth: born is not null && DateOnly.TryParseExact(born, "yyyy-MM-dd",
                                                                       CultureInfo.InvariantCulture,
                                                                       DateTimeStyles.None, out var date)
                    ? date : null,
                FirstNameId: Num(3), SurnameId: Num(4),
                PotentialAbility: (int)(Num(5) ?? 0),
                IsGoalkeeper: Num(6) == 1,
                Gender: Num(7) ?? 0,
                Name: Text(8), FirstName: Text(9), Surname: Text(10),
                CommonName: Text(11), FullBirthName: Text(12),
                NationId: Num(13), Nation: Text(14), NationName: Text(15), NationCode: Text(16),
                HeightCm: Num(17), TraitMask: Num(18), TraitCount: Num(19), Traits: Text(20),
                ClubId: Num(21), Club: Text(22), ClubName: Text(23),
                CurrentAbility: Num(24), PositionSummary: Text(25)));
        }
        return rows;
    }

    private static void StampHolders(DuckDBConnection connection, DbTransaction? transaction,
                                     Dictionary<long, long> assigned, HolderResolver resolver,
                                     Action<string> step)
    {
        // The temp table is rebuilt on each run. Its primary key on Uid holds because assigned
        // keys are unique.
        Execute(connection, transaction,
            "DROP TABLE IF EXISTS temp.holder_map; CREATE TEMP TABLE holder_map (Uid BIGINT PRIMARY KEY, HolderId BIGINT NOT NULL, HolderOrdinal INTEGER NOT NULL);");
        // The using block closes the appender before the UPDATE below reads holder_map.
        using (var appender = connection.CreateAppender("temp", "main", "holder_map"))
        {
            foreach (var (uid, holderId) in assigned)
            {
                appender.CreateRow()
                        .AppendValue(uid)
                        .AppendValue(holderId)
                        .AppendValue(HolderOrdinal(resolver, uid, holderId))
                        .EndRow();
            }
        }

        // The column is added when absent, so files built without it still accept the ordinal.
        // Rows not in the map keep the default of 0.
        Execute(connection, transaction,
            "ALTER TABLE players ADD COLUMN IF NOT EXISTS HolderOrdinal INTEGER DEFAULT 0;");
        // Players with no entry in holder_map keep their current HolderId and HolderOrdinal.
        Execute(connection, transaction,
            "UPDATE players SET HolderId = m.HolderId, HolderOrdinal = m.HolderOrdinal FROM temp.holder_map m WHERE m.Uid = players.UniqueId;");
        step("stamp players");

        // Each season table is rewritten through a left join on the map. Tables that do not exist
        // are skipped.
        foreach (var table in new[] { "player_season_stats", "player_season_attributes", "player_season_positions" })
        {
            if (!LocatorMerge.HasTable(connection, transaction, "main", table))
                continue;
            DuckBuild.RewriteTable(connection, table,
                "LEFT JOIN temp.holder_map m ON m.Uid = p.PlayerUniqueId",
                new Dictionary<string, string>
                {
                    // Only rows not yet attributed take the mapped holder. A row already
                    // attributed to a holder keeps it.
                    ["HolderId"] = "CASE WHEN p.HolderId IS NULL OR p.HolderId = 0 THEN COALESCE(m.HolderId, p.HolderId) ELSE p.HolderId END",
                });
            step($"stamp {table}");
        }
    }

    /// <summary>
    /// Where <paramref name="holderId"/> sits among the holders of
    /// <paramref name="uniqueId"/>: the number of them with a lower holder id.
    /// </summary>
    internal static int HolderOrdinal(HolderResolver resolver, long uniqueId, long holderId)
    {
        // The count uses strict less-than, so the holder itself is never counted. If a uniqueId
        // has holders 4, 9 and 12 and holderId is 9, the ordinal is 1.
        int ordinal = 0;
        foreach (var body in resolver.HoldersOf((uint)uniqueId))
        {
            if (body.HolderId < holderId) ordinal++;
        }
        return ordinal;
    }

    /// <summary>
    /// Copies the layer's name, nation, height and trait fields to holders whose identity
    /// was observed on this save, and the club, ability and position fields to holders
    /// seen on it.
    /// </summary>
    private static void RecordHolderRows(HolderResolver resolver, List<LayerRow> rows,
                                         Dictionary<long, long> assigned, DateOnly gameDate)
    {
        // Every holder id in assigned must appear in resolver.Holders, or the lookup below throws.
        var byHolder = resolver.Holders.ToDictionary(h => h.HolderId);
        foreach (var row in rows)
        {
            var holder = byHolder[assigned[row.UniqueId]];
            // Identity fields are copied only when the bio was located and the holder's identity
            // date is this game date. A holder whose identity came from an earlier date keeps
            // those fields.
            if (row.BioLocated && holder.IdentityGameDate == gameDate)
            {
                holder.FirstName = row.FirstName;
                holder.Surname = row.Surname;
                holder.CommonName = row.CommonName;
                holder.FullBirthName = row.FullBirthName;
                holder.NationId = row.NationId;
                holder.Nation = row.Nation;
                holder.NationName = row.NationName;
                holder.NationCode = row.NationCode;
                holder.HeightCm = row.HeightCm;
                holder.TraitMask = row.TraitMask;
                holder.TraitCount = row.TraitCount;
                holder.Traits = row.Traits;
            }
            // Club, ability and position are refreshed only for holders whose last-seen date is
            // this game date.
            if (holder.LastSeenGameDate == gameDate)
            {
                holder.LastClubId = row.ClubId;
                holder.LastClub = row.Club;
                holder.LastClubName = row.ClubName;
                holder.LastCurrentAbility = row.CurrentAbility;
                holder.LastPositionSummary = row.PositionSummary;
            }
        }
    }

    /// <summary>
    /// Players the layer did not locate in this save take the identity their holder
    /// last carried. Returns the number of players filled.
    /// </summary>
    private static int FillIdentities(DuckDBConnection connection, DbTransaction? transaction,
                                      HolderResolver resolver, Dictionary<long, long> assigned,
                                      DateOnly gameDate)
    {
        var byHolder = resolver.Holders.ToDictionary(h => h.HolderId);

        var unidentified = new List<long>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT UniqueId FROM players WHERE SaveBioLocated = 0;";
            using var reader = command.ExecuteReader();
            while (reader.Read()) unidentified.Add(reader.GetInt64(0));
        }

        Execute(connection, transaction, """
            DROP TABLE IF EXISTS temp.identity_fill;
            CREATE TEMP TABLE identity_fill (
                uid BIGINT PRIMARY KEY, name VARCHAR, first VARCHAR, surname VARCHAR, common VARCHAR, fullname VARCHAR,
                firstId BIGINT, surnameId BIGINT, born VARCHAR, year BIGINT, age BIGINT, nid BIGINT, nation VARCHAR,
                nationName VARCHAR, nationCode VARCHAR, height BIGINT, mask BIGINT, count BIGINT, traits VARCHAR);
            """);
        using (var appender = connection.CreateAppender("temp", "main", "identity_fill"))
        {
            foreach (var uid in unidentified)
            {
                var holder = byHolder[assigned[uid]];
                // Holders with no identity date or no name add no row, so their players stay
                // unfilled. Only those without an identity date can become move candidates.
                if (holder.IdentityGameDate is null || holder.Name is null) continue;
                var row = appender.CreateRow()
                    .AppendValue(uid)
                    .AppendValue(holder.Name);
                Text(row, holder.FirstName);
                Text(row, holder.Surname);
                Text(row, holder.CommonName);
                Text(row, holder.FullBirthName);
                Number(row, holder.FirstNameId);
                Number(row, holder.SurnameId);
                Text(row, holder.DateOfBirth?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // BirthYear and Age are derived from the carried birth date at this game date,
                // using AgeOn.
                Number(row, holder.DateOfBirth?.Year);
                Number(row, holder.DateOfBirth is { } born ? AgeOn(born, gameDate) : null);
                Number(row, holder.NationId);
                Text(row, holder.Nation);
                Text(row, holder.NationName);
                Text(row, holder.NationCode);
                // A height of 0 is no measurement and is not carried.
                Number(row, holder.HeightCm is > 0 ? holder.HeightCm : null);
                Number(row, holder.TraitMask);
                Number(row, holder.TraitCount);
                Text(row, holder.Traits);
                row.EndRow();
            }
        }

        // Name fields and name ids are always replaced, even with nulls. Birth date, year and age
        // are kept when no date is carried. Nation is replaced only for a carried id that is
        // neither null nor 0. Height is filled only over a 0. Traits, mask and count are filled
        // only when the player has no traits. The returned row count is the number of players
        // filled.
        return Execute(connection, transaction, """
            UPDATE players SET
                Name = f.name, FirstName = f.first, Surname = f.surname, CommonName = f.common, FullBirthName = f.fullname,
                FirstNameId = f.firstId, SurnameId = f.surnameId,
                DateOfBirth = COALESCE(f.born, players.DateOfBirth),
                BirthYear = CASE WHEN f.born IS NULL THEN players.BirthYear ELSE f.year END,
                Age = CASE WHEN f.born IS NULL THEN players.Age ELSE f.age END,
                NationId = CASE WHEN f.nid IS NULL OR f.nid = 0 THEN players.NationId ELSE f.nid END,
                Nation = CASE WHEN f.nid IS NULL OR f.nid = 0 THEN players.Nation ELSE f.nation END,
                NationName = CASE WHEN f.nid IS NULL OR f.nid = 0 THEN players.NationName ELSE f.nationName END,
                NationCode = CASE WHEN f.nid IS NULL OR f.nid = 0 THEN players.NationCode ELSE f.nationCode END,
                HeightCm = CASE WHEN players.HeightCm = 0 AND f.height IS NOT NULL THEN f.height ELSE players.HeightCm END,
                TraitMask = CASE WHEN players.Traits IS NULL AND f.traits IS NOT NULL THEN f.mask ELSE players.TraitMask END,
                TraitCount = CASE WHEN players.Traits IS NULL AND f.traits IS NOT NULL THEN f.count ELSE players.TraitCount END,
                Traits = COALESCE(players.Traits, f.traits)
            FROM temp.identity_fill f
            WHERE players.UniqueId = f.uid;
            """);
    }

    /// <summary>
    /// Moves players whose holder never received identity data, and whom the layer did
    /// not locate in this save, from players to unidentified_players. Returns the number
    /// of rows moved.
    /// </summary>
    private static int MoveUnidentified(DuckDBConnection connection, DbTransaction? transaction,
                                        HolderResolver resolver, Dictionary<long, long> assigned,
                                        DateOnly gameDate)
    {
        // This set holds every holder that has ever received an identity, not only those
        // identified on this save.
        var namedHolders = resolver.Holders.Where(h => h.IdentityGameDate is not null)
                                           .Select(h => h.HolderId).ToHashSet();
        Execute(connection, transaction, """
            DROP TABLE IF EXISTS temp.unidentified_candidates;
            DROP TABLE IF EXISTS temp.unidentified_uids;
            CREATE TEMP TABLE unidentified_candidates (Uid BIGINT, FirstSeen VARCHAR);
            """);
        var byHolder = resolver.Holders.ToDictionary(h => h.HolderId);
        using (var appender = connection.CreateAppender("temp", "main", "unidentified_candidates"))
        {
            // Candidates are all assigned uids whose holder was never identified, each paired with
            // that holder's first-seen date as text.
            foreach (var (uid, holderId) in assigned)
            {
                if (namedHolders.Contains(holderId)) continue;
                appender.CreateRow()
                        .AppendValue(uid)
                        .AppendValue(byHolder[holderId].FirstSeenGameDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        .EndRow();
            }
        }

        // Only candidates the layer did not locate in this save.
        Execute(connection, transaction, """
            CREATE TEMP TABLE unidentified_uids AS
            SELECT c.Uid, c.FirstSeen FROM temp.unidentified_candidates c
              JOIN players p ON p.UniqueId = c.Uid
             WHERE p.SaveBioLocated = 0;
            """);
        // The table is created only when absent, so rows moved by earlier runs stay in it.
        Execute(connection, transaction, DuckDdl.CreateTable("""
            CREATE TABLE IF NOT EXISTS unidentified_players (
                UniqueId                     INTEGER PRIMARY KEY,
                HolderId                     INTEGER NOT NULL DEFAULT 0,
                FirstSeenGameDate            TEXT,
                ClubId                       INTEGER NOT NULL DEFAULT 0,
                Club                         TEXT COLLATE NOCASE,
                ClubName                     TEXT COLLATE NOCASE,
                LoanClubId                   INTEGER,
                LoanClub                     TEXT COLLATE NOCASE,
                LoanClubName                 TEXT COLLATE NOCASE,
                PositionSummary              TEXT,
                PosGoalkeeper                INTEGER, PosDefenderLeft INTEGER, PosDefenderCentre INTEGER,
                PosDefenderRight             INTEGER, PosWingBackLeft INTEGER, PosWingBackRight INTEGER,
                PosDefensiveMidfielder       INTEGER, PosMidfielderLeft INTEGER, PosMidfielderCentre INTEGER,
                PosMidfielderRight           INTEGER, PosAttackingMidfielderLeft INTEGER,
                PosAttackingMidfielderCentre INTEGER, PosAttackingMidfielderRight INTEGER, PosStriker INTEGER,
                CurrentAbility               INTEGER NOT NULL,
                PotentialAbility             INTEGER NOT NULL,
                IsGoalkeeper                 INTEGER NOT NULL,
                Gender                       INTEGER NOT NULL DEFAULT 0
            );
            """, null, true));
        // INSERT OR REPLACE overwrites a uid that an earlier run already moved, so a repeated run
        // does not fail on the primary key.
        Execute(connection, transaction, """
            INSERT OR REPLACE INTO unidentified_players
                (UniqueId, HolderId, FirstSeenGameDate, ClubId, Club, ClubName, LoanClubId, LoanClub, LoanClubName,
                 PositionSummary, PosGoalkeeper, PosDefenderLeft, PosDefenderCentre, PosDefenderRight, PosWingBackLeft,
                 PosWingBackRight, PosDefensiveMidfielder, PosMidfielderLeft, PosMidfielderCentre, PosMidfielderRight,
                 PosAttackingMidfielderLeft, PosAttackingMidfielderCentre, PosAttackingMidfielderRight, PosStriker,
                 CurrentAbility, PotentialAbility, IsGoalkeeper, Gender)
            SELECT p.UniqueId, p.HolderId, u.FirstSeen, p.ClubId, p.Club, p.ClubName, p.LoanClubId, p.LoanClub, p.LoanClubName,
                   p.PositionSummary, p.PosGoalkeeper, p.PosDefenderLeft, p.PosDefenderCentre, p.PosDefenderRight, p.PosWingBackLeft,
                   p.PosWingBackRight, p.PosDefensiveMidfielder, p.PosMidfielderLeft, p.PosMidfielderCentre, p.PosMidfielderRight,
                   p.PosAttackingMidfielderLeft, p.PosAttackingMidfielderCentre, p.PosAttackingMidfielderRight, p.PosStriker,
                   p.CurrentAbility, p.PotentialAbility, p.IsGoalkeeper, p.Gender
              FROM players p JOIN temp.unidentified_uids u ON u.Uid = p.UniqueId;
            """);
        // The delete runs after the copy, so every deleted row is already in unidentified_players.
        // Its count is the number moved.
        using var del = connection.CreateCommand();
        del.Transaction = transaction;
        del.CommandText = "DELETE FROM players WHERE UniqueId IN (SELECT Uid FROM temp.unidentified_uids);";
        return del.ExecuteNonQuery();
    }

    /// <summary>
    /// Points season rows without a team code at the club the player is at now (the loan
    /// club while on loan), and every season row at the player's current nation. Returns
    /// the number of rows updated.
    /// </summary>
    private static int ReattributeSeasonRows(DuckDBConnection connection, DbTransaction? transaction)
    {
        // Without the stats table, nothing is reattributed and the method returns 0.
        if (!LocatorMerge.HasTable(connection, transaction, "main", "player_season_stats"))
            return 0;

        // The first update touches only rows with no TeamCode whose club id or name differs. When
        // the current club id is not positive, the club fields and ClubSource become NULL. The
        // second update changes nation on any row that differs, whatever its TeamCode. The sum can
        // count one row twice.
        return Execute(connection, transaction, """
            UPDATE player_season_stats SET
                ClubId = CASE WHEN COALESCE(p.LoanClubId, p.ClubId) > 0 THEN COALESCE(p.LoanClubId, p.ClubId) END,
                Club = CASE WHEN COALESCE(p.LoanClubId, p.ClubId) > 0 THEN (CASE WHEN p.LoanClubId IS NULL THEN p.Club ELSE p.LoanClub END) END,
                ClubName = CASE WHEN COALESCE(p.LoanClubId, p.ClubId) > 0 THEN (CASE WHEN p.LoanClubId IS NULL THEN p.ClubName ELSE p.LoanClubName END) END,
                ClubSource = CASE WHEN COALESCE(p.LoanClubId, p.ClubId) > 0 THEN 'current' END
            FROM players p
            WHERE p.UniqueId = player_season_stats.PlayerUniqueId
              AND player_season_stats.TeamCode IS NULL
              AND (player_season_stats.ClubId IS DISTINCT FROM (CASE WHEN COALESCE(p.LoanClubId, p.ClubId) > 0 THEN COALESCE(p.LoanClubId, p.ClubId) END)
                   OR player_season_stats.ClubName IS DISTINCT FROM (CASE WHEN COALESCE(p.LoanClubId, p.ClubId) > 0 THEN (CASE WHEN p.LoanClubId IS NULL THEN p.ClubName ELSE p.LoanClubName END) END));
            """) +
               Execute(connection, transaction, """
            UPDATE player_season_stats SET
                NationId = p.NationId, Nation = p.Nation, NationName = p.NationName, NationCode = p.NationCode
            FROM players p
            WHERE p.UniqueId = player_season_stats.PlayerUniqueId
              AND (player_season_stats.NationId IS DISTINCT FROM p.NationId OR player_season_stats.NationName IS DISTINCT FROM p.NationName);
            """);
    }

    /// <summary>
    /// When the save names a managed club, writes its highest weekly wage and its squad
    /// size into the file's meta.
    /// </summary>
    private static void RecomputeManagedClub(DuckDBConnection connection, DbTransaction? transaction)
    {
        // The value is read as text. A missing key or a non-numeric value leaves meta unchanged.
        string? clubId;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT Value FROM meta WHERE Key = 'SaveManagedClubId';";
            clubId = command.ExecuteScalar() as string;
        }
        if (!long.TryParse(clubId, out var id)) return;

        using var statistics = connection.CreateCommand();
        statistics.Transaction = transaction;
        // The filter uses the players table's ClubId column, not LoanClubId, unlike the club
        // chosen in ReadRows.
        statistics.CommandText = "SELECT MAX(WageGbpPerWeek), COUNT(*) FROM players WHERE ClubId = $id;";
        DuckParameters.AddNamed(statistics.Parameters, "$id", id);
        using var reader = statistics.ExecuteReader();
        reader.Read();
        // MAX is NULL when the club has no players or no wages, and is written as an empty string.
        // COUNT always returns one row.
        long? maximum = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        var squad = reader.GetInt64(1);

        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["SaveManagedClubMaxWagePerWeek"] = maximum?.ToString(CultureInfo.InvariantCulture) ?? "",
            ["SaveManagedClubSquadSize"] = squad.ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Appending NULL for a null keeps every value in its column. Each identity_fill row needs
    /// exactly 19 appends in table order.
    /// </summary>
    private static void Text(IDuckDBAppenderRow row, string? value)
    {
        if (value is null) row.AppendNullValue();
        else row.AppendValue(value);
    }

    /// <summary>
    /// An int? such as the birth year converts to long? here, so one helper serves both.
    /// </summary>
    private static void Number(IDuckDBAppenderRow row, long? value)
    {
        if (value is { } number) row.AppendValue(number);
        else row.AppendNullValue();
    }

    /// <summary>
    /// The month-day comparison uses ordinal strings. For example, born 2005-08-20 and on
    /// 2024-03-01 gives 19 years minus 1, because "03-01" sorts before "08-20", so the result is
    /// 18. A birth date after the game date is clamped to 0.
    /// </summary>
    private static long AgeOn(DateOnly born, DateOnly on)
    {
        var age = on.Year - born.Year;
        var notYet = string.CompareOrdinal(on.ToString("MM-dd", CultureInfo.InvariantCulture),
                                           born.ToString("MM-dd", CultureInfo.InvariantCulture)) < 0;
        return Math.Max(0, age - (notYet ? 1 : 0));
    }

    /// <summary>
    /// SQL is passed through DuckBuild.Route before it runs. The affected-row count is returned,
    /// which FillIdentities and ReattributeSeasonRows report as their results.
    /// </summary>
    private static int Execute(DbConnection connection, DbTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = DuckBuild.Route(connection, sql);
        return command.ExecuteNonQuery();
    }
}
