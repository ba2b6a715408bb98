/*
 * Writes decoded nation data into SQLite: the nation catalogue with its placements, foreign-player
 * rules, agreement memberships and per-player eligibility lists. Each public writer opens its own
 * transaction on the supplied connection and builds one parameterised command per target table. It
 * creates that command's parameters once through Parameter, rebinds their values for every row
 * before ExecuteNonQuery, and commits once at the end. The writers share no state, and Collect
 * only forwards to EligibilityCollector without writing anything.
 */
using System.Data.Common;
using FMDatabase;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Persist decoded nation data to the player database: the <c>nations</c> table, the
/// <c>nation_foreign_rule</c> / <c>nation_agreement</c> tables and the per-player
/// <c>player_second_nation</c> / <c>player_settled_status</c> / <c>player_division_games</c>
/// link tables.
/// </summary>
public static class EligibilityWriter
{
    /// <summary>
    /// Insert or replace the <c>nations</c> rows with the decoded catalogue. Each row's
    /// <c>ContinentId</c>/<c>RegionId</c> comes from the <see cref="NationPlacement"/> for that
    /// nation, and is null for a nation that has no placement.
    /// </summary>
    public static void WriteNations(
        SqliteConnection connection,
        NationTable nations,
        IReadOnlyList<NationPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(nations);
        ArgumentNullException.ThrowIfNull(placements);

        // Placements are indexed by nation id so the per-nation lookup in the loop is a dictionary
        // hit rather than a list scan.
        var placeByNation = new Dictionary<int, NationPlacement>(placements.Count);
        foreach (NationPlacement placement in placements)
        {
            // Indexer assignment rather than Add, so a repeated NationId doesn't throw; the last
            // placement in the list for that nation wins.
            placeByNation[placement.NationId] = placement;
        }

        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with an open transaction
        // unless the command's Transaction is set, so this assignment is required.
        command.Transaction = transaction;

        // INSERT OR REPLACE lets a rerun overwrite a row that conflicts on a unique key instead of
        // failing, so the catalogue can be rewritten in place.
        command.CommandText =
            "INSERT OR REPLACE INTO nations (Id, Name, ContinentId, RegionId)\n" +
            "VALUES ($id, $name, $continent, $region);";
        // The parameters are created once and only their Value changes per nation, so one
        // statement text serves every row.
        SqliteParameter nIdParam = Parameter(command, "$id");
        SqliteParameter nNameParam = Parameter(command, "$name");
        SqliteParameter nContinentParam = Parameter(command, "$continent");
        SqliteParameter nRegionParam = Parameter(command, "$region");

        foreach (Nation nation in nations.All)
        {
            nIdParam.Value = nation.Id;
            nNameParam.Value = nation.Name;
            // A nation without a placement still gets a row, with both location columns bound as
            // NULL.
            if (placeByNation.TryGetValue(nation.Id, out NationPlacement placement))
            {
                nContinentParam.Value = placement.ContinentId;
                nRegionParam.Value = placement.RegionId;
            }
            else
            {
                // DBNull.Value is what the provider binds as SQL NULL.
                nContinentParam.Value = DBNull.Value;
                nRegionParam.Value = DBNull.Value;
            }
            command.ExecuteNonQuery();
        }

        // There is one commit after the whole loop; if any insert throws, disposing the
        // uncommitted transaction rolls back every nations row from this call.
        transaction.Commit();
    }

    /// <summary>
    /// Writes rules.Rules into nation_foreign_rule and rules.Agreements into nation_agreement under
    /// one transaction, so either both tables get this call's rows or, if an insert throws, neither
    /// does.
    /// </summary>
    public static void WriteNationTreatments(SqliteConnection connection, NationForeignRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(rules);

        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only OwnerNationId, List and Idx are bound directly; the seven remaining columns
                // go through the Nullable overloads, so an absent value becomes NULL.
                command.CommandText =
                    "INSERT OR REPLACE INTO nation_foreign_rule\n" +
                    "    (OwnerNationId, List, Idx, NationId, ContinentId, ExcludedNationId,\n" +
                    "     RegionId, AgreementId, StartDate, EndDate)\n" +
                    "VALUES ($owner, $list, $idx, $nation, $continent, $excluded,\n" +
                    "        $region, $agreement, $start, $end);";
                SqliteParameter ownerParam = Parameter(command, "$owner");
                SqliteParameter listParam = Parameter(command, "$list");
                SqliteParameter indexParam = Parameter(command, "$idx");
                SqliteParameter nationParam = Parameter(command, "$nation");
                SqliteParameter continentParam = Parameter(command, "$continent");
                SqliteParameter excludedParam = Parameter(command, "$excluded");
                SqliteParameter regionParam = Parameter(command, "$region");
                SqliteParameter agreementParam = Parameter(command, "$agreement");
                SqliteParameter startParam = Parameter(command, "$start");
                SqliteParameter endParam = Parameter(command, "$end");
                foreach (NationForeignRule rule in rules.Rules)
                {
                    ownerParam.Value = rule.OwnerNationId;
                    // The list is stored as its ToString text, so renaming a member of that type
                    // changes the text written for new rows.
                    listParam.Value = rule.List.ToString();
                    indexParam.Value = rule.Index;
                    nationParam.Value = Nullable(rule.NationId);
                    continentParam.Value = Nullable(rule.ContinentId);
                    excludedParam.Value = Nullable(rule.ExcludedNationId);
                    regionParam.Value = Nullable(rule.RegionId);
                    agreementParam.Value = Nullable(rule.AgreementId);
                    startParam.Value = Nullable(rule.StartDate);
                    endParam.Value = Nullable(rule.EndDate);
                    command.ExecuteNonQuery();
                }
            }

            // This second command is enlisted in the same transaction; the first has already been
            // disposed, and both sets of inserts commit together below.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText =
                    "INSERT OR REPLACE INTO nation_agreement (NationId, AgreementId, StartDate, EndDate)\n" +
                    "VALUES ($nation, $agreement, $start, $end);";
                SqliteParameter nationParam = Parameter(command, "$nation");
                SqliteParameter agreementParam = Parameter(command, "$agreement");
                SqliteParameter startParam = Parameter(command, "$start");
                SqliteParameter endParam = Parameter(command, "$end");
                foreach (NationAgreementMembership membership in rules.Agreements)
                {
                    nationParam.Value = membership.NationId;
                    agreementParam.Value = membership.AgreementId;
                    startParam.Value = Nullable(membership.StartDate);
                    endParam.Value = Nullable(membership.EndDate);
                    command.ExecuteNonQuery();
                }
            }

            // This single commit covers both tables.
            transaction.Commit();
        }
    }

    /// <summary>
    /// A missing int becomes DBNull so the column gets SQL NULL; a present value is boxed as
    /// itself.
    /// </summary>
    private static object Nullable(int? value) => value ?? (object)DBNull.Value;

    /// <summary>
    /// Dates are stored as text in the round-trip "O" form, which for DateOnly is yyyy-MM-dd, so
    /// stored dates sort correctly as strings; a null date becomes DBNull.
    /// </summary>
    private static object Nullable(DateOnly? value) => value is { } date ? date.ToString("O") : DBNull.Value;

    /// <summary>
    /// Write each player's second-national-team rows, settled-status rows and
    /// division-games rows. <c>INSERT OR IGNORE</c> on every table, so a nation named twice
    /// for the same player is written once. Returns the row counts actually inserted
    /// (ignored duplicates aren't counted).
    /// </summary>
    public static (long second, long settled, long division) WritePlayerLists(
        SqliteConnection connection,
        IEnumerable<PlayerEligibilityRow> rows)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(rows);

        using SqliteTransaction transaction = connection.BeginTransaction();

        using SqliteCommand secondCommand = connection.CreateCommand();
        // All three commands are prepared before the loop and share one transaction, so a failure
        // anywhere rolls back every table's rows from this call.
        secondCommand.Transaction = transaction;
        secondCommand.CommandText =
            "INSERT OR IGNORE INTO player_second_nation (UniqueId, NationId, Ntin) VALUES ($uid, $nation, $ntin);";
        SqliteParameter secondUid = Parameter(secondCommand, "$uid");
        SqliteParameter secondNation = Parameter(secondCommand, "$nation");
        SqliteParameter secondNtin = Parameter(secondCommand, "$ntin");

        using SqliteCommand settledCommand = connection.CreateCommand();
        settledCommand.Transaction = transaction;
        settledCommand.CommandText =
            "INSERT OR IGNORE INTO player_settled_status (UniqueId, NationId) VALUES ($uid, $nation);";
        SqliteParameter settledUid = Parameter(settledCommand, "$uid");
        SqliteParameter settledNation = Parameter(settledCommand, "$nation");

        using SqliteCommand divisionCommand = connection.CreateCommand();
        divisionCommand.Transaction = transaction;
        divisionCommand.CommandText =
            "INSERT OR IGNORE INTO player_division_games (UniqueId, NationId, Games) VALUES ($uid, $nation, $games);";
        SqliteParameter divisionUid = Parameter(divisionCommand, "$uid");
        SqliteParameter divisionNation = Parameter(divisionCommand, "$nation");
        SqliteParameter divisionGames = Parameter(divisionCommand, "$games");

        // ExecuteNonQuery returns the rows affected: 1 for an insert and 0 when OR IGNORE skips a
        // duplicate. Summing it therefore counts only new rows; for example, a player listing
        // nation 5 twice adds 1, not 2.
        long secondWritten = 0;
        long settledWritten = 0;
        long divisionWritten = 0;
        // The rows sequence is enumerated exactly once, inside the open transaction, so a lazily
        // produced sequence does its work here.
        foreach (PlayerEligibilityRow row in rows)
        {
            foreach ((int nationId, byte ntin) in row.SecondNations)
            {
                secondUid.Value = row.UniqueId;
                secondNation.Value = nationId;
                // The byte is widened to int before it is bound.
                secondNtin.Value = (int)ntin;
                secondWritten += secondCommand.ExecuteNonQuery();
            }

            foreach (int nationId in row.SettledStatusNations)
            {
                settledUid.Value = row.UniqueId;
                settledNation.Value = nationId;
                settledWritten += settledCommand.ExecuteNonQuery();
            }

            foreach ((int nationId, int games) in row.DivisionGames)
            {
                divisionUid.Value = row.UniqueId;
                divisionNation.Value = nationId;
                divisionGames.Value = games;
                divisionWritten += divisionCommand.ExecuteNonQuery();
            }
        }

        transaction.Commit();
        return (secondWritten, settledWritten, divisionWritten);
    }

    /// <summary>
    /// Collect one player's eligibility data from a raw <c>people</c> record via
    /// <see cref="EligibilityCollector"/>, with the caller's nation-validity predicate
    /// so unknown nation ids are dropped.
    /// </summary>
    public static PlayerEligibilityRow Collect(
        MappedFile data,
        uint uniqueId,
        int bioStart,
        Func<int, bool> isKnownNation) =>
        EligibilityCollector.Collect(data, uniqueId, bioStart, isKnownNation, null);

    /// <summary>
    /// Creates a named parameter, attaches it to the command and returns it, so the caller can
    /// rebind its Value for each row without rebuilding the parameter.
    /// </summary>
    private static SqliteParameter Parameter(SqliteCommand command, string name)
    {
        SqliteParameter p = command.CreateParameter();
        p.ParameterName = name;
        command.Parameters.Add(p);
        return p;
    }
}
