/*
 * Rebuilds the manager_trophies table from a decompressed save. SaveManagerTrophyReader supplies
 * the trophy records, and an optional client database file supplies club names through ClubTable.
 * The delete and every insert run in one transaction, so an exception before Commit rolls back and
 * keeps the previous rows. The result holds the number of distinct manager names, compared
 * case-insensitively, and the number of rows actually inserted.
 */
using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

public sealed class SaveManagerTrophyApplier
{
    public SaveManagerTrophyImportResult Apply(
        string decompressedSavePath,
        string databasePath,
        SaveHeader header,
        string? clientDbPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(decompressedSavePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(header);

        using var source = new MappedFile(decompressedSavePath);
        // A club map is opened only when a path is given and the file exists. Without one, every
        // row gets NULL club names.
        using var clubMap = clientDbPath is not null && File.Exists(clientDbPath)
            ? new MappedFile(clientDbPath)
            : null;
        var clubs = clubMap is null ? null : ClubTable.Build(clubMap);
        var trophies = SaveManagerTrophyReader.Read(source, header);
        using var connection = BuildConnection.Open(databasePath);
        using var tx = connection.BeginTransaction();
        // Deleting inside the same transaction as the inserts means readers never see a
        // half-emptied table once the transaction commits.
        Clear(connection, tx);
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
INSERT OR IGNORE INTO manager_trophies
    (CareerId, ManagerName, ClubId, ClubName, ClubShortName, CompetitionId,
     WonDate, SeasonStartYear, Season, GroupIndex, WinIndex)
VALUES
    ($career, $manager, $clubId, $clubName, $clubShort, $competitionId,
     $wonDate, $seasonStart, $season, $groupIndex, $winIndex);
""";
        // These parameters are created once and reused for every row; each loop pass overwrites
        // all eleven values before executing.
        var career = AddParameter(command, "$career");
        var manager = AddParameter(command, "$manager");
        var clubId = AddParameter(command, "$clubId");
        var clubName = AddParameter(command, "$clubName");
        var clubShort = AddParameter(command, "$clubShort");
        var competitionId = AddParameter(command, "$competitionId");
        var wonDate = AddParameter(command, "$wonDate");
        var seasonStart = AddParameter(command, "$seasonStart");
        var season = AddParameter(command, "$season");
        var groupIndex = AddParameter(command, "$groupIndex");
        var winIndex = AddParameter(command, "$winIndex");
        var written = 0;
        foreach (var trophy in trophies)
        {
            var club = clubs?.Find(trophy.ClubId);
            var year = SeasonStartYear(trophy.WonDate);
            career.Value = trophy.CareerId;
            manager.Value = trophy.ManagerName;
            clubId.Value = (long)trophy.ClubId;
            clubName.Value = club?.Name ?? (object)DBNull.Value;
            clubShort.Value = club?.ShortName ?? (object)DBNull.Value;
            competitionId.Value = (long)trophy.CompetitionId;
            // The "O" format writes a DateOnly as yyyy-MM-dd, so the stored text sorts
            // chronologically.
            wonDate.Value = trophy.WonDate.ToString("O");
            seasonStart.Value = year;
            season.Value = SeasonLabel(year);
            groupIndex.Value = trophy.GroupIndex;
            winIndex.Value = trophy.WinIndex;
            // INSERT OR IGNORE affects 0 rows when a constraint rejects a duplicate, so written
            // can end up below the trophy count.
            written += command.ExecuteNonQuery();
        }

        tx.Commit();
        return new SaveManagerTrophyImportResult(trophies.Select(t => t.ManagerName)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count(), written);
    }

    private static void Clear(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM manager_trophies;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Seasons start in July. March 2024 maps to 2023, and August 2024 maps to 2024.
    /// </summary>
    private static int SeasonStartYear(DateOnly date) => date.Month < 7 ? date.Year - 1 : date.Year;

    /// <summary>
    /// The second year is given as two digits. 2023 becomes "2023/24", and 1999 becomes "1999/00"
    /// because 2000 % 100 is 0.
    /// </summary>
    private static string SeasonLabel(int startYear)
        => $"{startYear}/{(startYear + 1) % 100:00}";

    private static SqliteParameter AddParameter(SqliteCommand command, string name)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        command.Parameters.Add(parameter);
        return parameter;
    }
}
