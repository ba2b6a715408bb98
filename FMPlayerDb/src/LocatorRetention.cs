/*
 * Copies save-owned values from an older file into a newer one. CarryForward first rules out
 * inputs it cannot use. It then opens the new file and attaches the older one under the schema
 * name previous, so unqualified players means the new file and prev means the old one. Judge reads
 * the old file's meta to decide whether it may lend at all. Each group of columns is copied by its
 * own UPDATE … FROM, which runs only when the old file has every column it touches. All groups
 * share one transaction, and the attachment is undone on every way out.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using FMDatabase;
using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>
/// Copies values a save wrote into the file being replaced onto the file that
/// replaces it, wherever the new file holds none.
///
/// The replaced file lends its values only if it records a save of the same
/// career, dated no later than the save at hand. Wages, contract terms,
/// personality and club are copied only where the replaced file marks them as
/// the save's own. Newgens also keep their names, birth date, nation, height
/// and traits wherever the new file left these blank.
///
/// The copy is direct SQL against the replaced file, which is attached for the
/// purpose, and it runs in one transaction.
/// </summary>
public static class LocatorRetention
{
    /// <summary>
    /// A row whose UniqueId is at or above this value counts as a newgen in the last five updates.
    /// </summary>
    private const long NewgenFirstUid = 2000000000L;

    /// <summary>
    /// Adaptability followed by every hidden attribute of PersonRecord. The same list drives both
    /// the column check and the generated SET clause, so the two cannot drift apart.
    /// </summary>
    private static readonly string[] PersonalityColumns =
        ["Adaptability", .. PersonRecord.HiddenAttributes];

    /// <summary>
    /// Returns per-group counts of updated rows, or a skipped result with a reason. Throws only for
    /// a blank toPath or a database or cancellation error.
    /// </summary>
    public static LocatorRetentionResult CarryForward(
        string fromPath, string toPath, uint careerId, DateOnly? gameDate,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toPath);

        // Checked before any connection is opened, so a missing old file costs nothing.
        if (string.IsNullOrWhiteSpace(fromPath) || !File.Exists(fromPath))
            return LocatorRetentionResult.SkippedBecause(
                "there is no file being replaced");

        // A career id of zero is read as an id the save did not yield.
        if (careerId == 0)
            return LocatorRetentionResult.SkippedBecause(
                "the save's career id could not be read");

        if (gameDate is null)
            return LocatorRetentionResult.SkippedBecause(
                "the save's in-game date could not be read");

        using var connection = BuildConnection.Open(toPath);
        using (var attach = connection.CreateCommand())
        {
            // The path is bound as a parameter rather than spliced into the SQL.
            attach.CommandText = "ATTACH DATABASE $path AS previous;";
            attach.Parameters.AddWithValue("$path", fromPath);
            attach.ExecuteNonQuery();
        }

        // The finally detaches previous on every return, including the skip returns below and any
        // thrown error.
        try
        {
            if (!HasTable(connection, "previous", "players"))
                return LocatorRetentionResult.SkippedBecause(
                    "the replaced file has no players table");

            // The cast cannot fail because a null date returned above.
            var reason = Judge(connection, careerId, (DateOnly)gameDate);
            if (reason is not null)
                return LocatorRetentionResult.SkippedBecause(reason);

            // Only the old file's columns are checked, and names are matched case-insensitively. A
            // group whose columns are absent there is skipped instead of letting its UPDATE fail.
            var previousColumns = ReadColumns(connection, "previous", "players");

            var wage = 0;
            var terms = 0;
            var joined = 0;
            var personality = 0;
            var club = 0;
            var newgens = 0;

            // If any update throws, including on cancellation, Commit is never reached and
            // disposing the transaction rolls every group back.
            var transaction = connection.BeginTransaction();
            try
            {
                // Wages are lent only when the old file's meta says its wages came from the
                // contract reader. A missing key gives null and skips the group.
                if (HasAll(previousColumns, "WageSource", "WageGbpPerWeek")
                    && PreviousMeta(connection, "SaveWageReader") == "contract")
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    wage = Execute(connection, transaction, @"
UPDATE players SET
    WageGbpPerWeek = prev.WageGbpPerWeek,
    WageSource = prev.WageSource
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.WageSource IS NULL
  AND prev.WageSource = 'save'
  AND prev.WageGbpPerWeek IS NOT NULL");
                }

                // Terms and joined date share the ContractSource marker, and the joined step must
                // run second because it reads the marker the terms step just wrote.
                if (HasAll(previousColumns,
                        "ContractSource", "ContractStartDate",
                        "ContractExpiryDate", "ContractExpiryYear",
                        "SquadStatus", "SquadStatusName", "ContractJoinedDate"))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Example: a new row at SaveJoined takes old terms marked Save and becomes
                    // Save. The joined step then skips it, since Save is not in its list. A null
                    // row taking terms becomes SaveTerms, and the joined step can then raise it to
                    // Save.
                    terms = Execute(connection, transaction, @"
UPDATE players SET
    ContractStartDate = prev.ContractStartDate,
    ContractExpiryDate = prev.ContractExpiryDate,
    ContractExpiryYear = prev.ContractExpiryYear,
    SquadStatus = prev.SquadStatus,
    SquadStatusName = prev.SquadStatusName,
    ContractSource = CASE
        WHEN players.ContractSource = 'SaveJoined'
        THEN 'Save'
        ELSE 'SaveTerms' END
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND (players.ContractSource IS NULL OR players.ContractSource IN
      ('Import', 'SaveJoined'))
  AND prev.ContractSource IN
      ('SaveTerms', 'Save')");

                    cancellationToken.ThrowIfCancellationRequested();
                    joined = Execute(connection, transaction, @"
UPDATE players SET
    ContractJoinedDate = prev.ContractJoinedDate,
    ContractSource = CASE
        WHEN players.ContractSource = 'SaveTerms'
        THEN 'Save'
        ELSE 'SaveJoined' END
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND (players.ContractSource IS NULL OR players.ContractSource IN
      ('Import', 'SaveTerms'))
  AND prev.ContractSource IN
      ('SaveJoined', 'Save')
  AND prev.ContractJoinedDate IS NOT NULL");
                }

                // The old file must hold the marker and every personality column before any are
                // copied.
                var personalityColumns = new[] { "PersonalitySource" }
                    .Concat(PersonalityColumns)
                    .ToArray();

                if (HasAll(previousColumns, personalityColumns))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Column names come only from PersonalityColumns and are spliced into the SQL
                    // text. Values always come from prev.
                    personality = Execute(connection, transaction, $@"
UPDATE players SET
    {string.Join(",\n    ",
        PersonalityColumns.Select(c => $"{c} = prev.{c}"))},
    PersonalitySource = prev.PersonalitySource
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.PersonalitySource IS NULL
  AND prev.PersonalitySource = 'save'");
                }

                if (HasAll(previousColumns,
                        "ClubSource", "ClubId", "Club", "ClubName"))
                {
                    // Loan columns are appended to the SET list only when the old file has all
                    // three. Otherwise only the main club columns are copied.
                    var loan = HasAll(previousColumns, "LoanClubId", "LoanClub", "LoanClubName")
                        ? @",
    LoanClubId = prev.LoanClubId,
    LoanClub = prev.LoanClub,
    LoanClubName = prev.LoanClubName"
                        : "";

                    cancellationToken.ThrowIfCancellationRequested();
                    // An old club id of zero or below is not lent, even when it carries a source
                    // marker.
                    club = Execute(connection, transaction, $@"
UPDATE players SET
    ClubId = prev.ClubId,
    Club = prev.Club,
    ClubName = prev.ClubName,
    ClubSource = prev.ClubSource{loan}
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.ClubSource IS NULL
  AND prev.ClubSource IS NOT NULL
  AND prev.ClubId > 0");
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Names are copied when the new row has neither first name nor surname but the old
                // one has at least one. They are also copied when the new name is a Newgen
                // placeholder and the old one is not. The += sums below count row updates, so a
                // player fixed by several steps is counted several times.
                newgens = Execute(connection, transaction, $@"
UPDATE players SET
    Name = prev.Name,
    FirstName = prev.FirstName,
    Surname = prev.Surname,
    CommonName = prev.CommonName,
    FullBirthName = prev.FullBirthName
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.UniqueId >= {NewgenFirstUid}
  AND ((players.FirstName IS NULL AND players.Surname IS NULL
        AND (prev.FirstName IS NOT NULL OR prev.Surname IS NOT NULL))
       OR (players.Name LIKE 'Newgen %' AND prev.Name NOT LIKE 'Newgen %'))");

                cancellationToken.ThrowIfCancellationRequested();
                // Age is whole years from the old birth date to the save's game date, less one
                // when that day-month comes before the birthday. Example: born in July, game date
                // in March nineteen years later gives 19 − 1 = 18. MAX floors a birth date after
                // the game date at 0.
                newgens += Execute(connection, transaction, $@"
UPDATE players SET
    DateOfBirth = prev.DateOfBirth,
    BirthYear = prev.BirthYear,
    Age = MAX(0,
          CAST(strftime('%Y', $on) AS INTEGER)
        - CAST(strftime('%Y', prev.DateOfBirth) AS INTEGER)
        - (CASE WHEN strftime('%m-%d', $on) < strftime('%m-%d', prev.DateOfBirth)
                THEN 1 ELSE 0 END))
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.UniqueId >= {NewgenFirstUid}
  AND players.DateOfBirth IS NULL
  AND prev.DateOfBirth IS NOT NULL",
                    ("$on", gameDate.Value.ToString("yyyy-MM-dd")));

                cancellationToken.ThrowIfCancellationRequested();
                // A NationId of 0 in the new file marks a nation left blank.
                newgens += Execute(connection, transaction, $@"
UPDATE players SET
    NationId = prev.NationId,
    Nation = prev.Nation,
    NationName = prev.NationName,
    NationCode = prev.NationCode
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.UniqueId >= {NewgenFirstUid}
  AND players.NationId = 0
  AND prev.NationId <> 0");

                cancellationToken.ThrowIfCancellationRequested();
                // A HeightCm of 0 is treated as unset on both sides.
                newgens += Execute(connection, transaction, $@"
UPDATE players SET HeightCm = prev.HeightCm
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.UniqueId >= {NewgenFirstUid}
  AND players.HeightCm = 0
  AND prev.HeightCm <> 0");

                cancellationToken.ThrowIfCancellationRequested();
                newgens += Execute(connection, transaction, $@"
UPDATE players SET
    TraitMask = prev.TraitMask,
    TraitCount = prev.TraitCount,
    Traits = prev.Traits
FROM previous.players AS prev
WHERE prev.UniqueId = players.UniqueId
  AND players.UniqueId >= {NewgenFirstUid}
  AND players.Traits IS NULL
  AND prev.Traits IS NOT NULL");

                // Commit runs only after every group has succeeded, so the file never holds part
                // of a carry-forward.
                transaction.Commit();
            }
            finally
            {
                transaction.Dispose();
            }

            return new LocatorRetentionResult(wage, terms, joined, personality, club, newgens, null);
        }
        finally
        {
            // Runs after the transaction is disposed, so no transaction is open on the connection
            // when previous is detached.
            using var detach = connection.CreateCommand();
            detach.CommandText = "DETACH DATABASE previous;";
            detach.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null when the key is absent or its value is not text.
    /// </summary>
    private static string? PreviousMeta(SqliteConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM previous.meta WHERE Key = $key;";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Returns the reason the file being replaced cannot lend its values, or
    /// null if it can. The file must record a save from the same career, and
    /// that save must be dated no later than the save at hand.
    /// </summary>
    private static string? Judge(SqliteConnection connection, uint careerId, DateOnly gameDate)
    {
        if (!HasTable(connection, "previous", "meta"))
            return "the replaced file has no meta table";

        var meta = new Dictionary<string, string>(System.StringComparer.Ordinal);

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT Key, Value FROM previous.meta " +
                "WHERE Key IN ('SaveCareerId', 'SaveGameDate');";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A null value is stored as an empty string, which then fails parsing below and
                // yields the matching reason.
                meta[reader.GetString(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
            }
        }

        // A missing or non-numeric career id both count as no save.
        if (!meta.TryGetValue("SaveCareerId", out var previousCareer)
            || !uint.TryParse(previousCareer, out var previousId))
        {
            return "the replaced file records no save";
        }

        if (previousId != careerId)
            return "the replaced file holds a different career";

        if (!meta.TryGetValue("SaveGameDate", out var previousDate)
            || !DateOnly.TryParseExact(
                previousDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return "the replaced file does not record its save's date";
        }

        // An equal date passes, so a file written earlier from the same save can still lend.
        return date > gameDate
            ? $"the replaced file holds a newer save ({date:d MMM yyyy})"
            : null;
    }

    /// <summary>
    /// Binds each named parameter to the command, runs it in the shared transaction and returns the
    /// number of rows changed.
    /// </summary>
    private static int Execute(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;

        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command.ExecuteNonQuery();
    }

    private static bool HasTable(SqliteConnection connection, string schema, string table)
    {
        using var command = connection.CreateCommand();
        // The schema name is spliced into the text, while the table name is bound.
        command.CommandText =
            $"SELECT 1 FROM {schema}.sqlite_master WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", table);
        return command.ExecuteScalar() is not null;
    }

    private static HashSet<string> ReadColumns(
        SqliteConnection connection,
        string schema,
        string table)
    {
        var columns = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table, $schema);";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$schema", schema);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    /// <summary>
    /// An empty list of names returns true.
    /// </summary>
    private static bool HasAll(HashSet<string> columns, params string[] names)
        => names.All(columns.Contains);
}
