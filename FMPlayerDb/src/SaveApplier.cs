/*
 * Applies a decompressed save to a SQLite player database in one background pass. It first builds
 * the save's person index from a memory-mapped copy of the file and hands it to the caller's
 * callback. It then loads whichever of the players, clubs, club_state and meta tables exist into
 * an in-memory layer and lets the save decoder change that layer in place. Finally it rewrites
 * players, player_season_attributes and meta from the layer, and builds the result from the
 * decoder's counts, before-and-after snapshots of the players, and counters the decoder leaves in
 * meta.
 */
using System.Diagnostics;
using System.Globalization;
using IxreVia.Contracts.Import;
using FMDatabase;
using FMDatabase.Save;
using FMPlayerDb.Decode;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Applies a decompressed save to a database the shipped import wrote: the SQLite twin of the
/// career build's save decode. The database's players, clubs and meta are read into a
/// <see cref="CareerLayer"/>, <see cref="SaveDecoder"/> applies the save to it, and the players,
/// their attribute snapshot and meta are written back.
/// </summary>
/// <remarks>
/// As in the career build, only the players the save loaded stay in the file.
/// </remarks>
public sealed class SaveApplier
{
    /// <summary>How many save readers may run side by side.</summary>
    public static int ReaderConcurrency => ReadConcurrency.Threads;

    /// <param name="preResolvedClientDbPath">The client database the save's names are read against.</param>
    /// <param name="onPersonIndexReady">Given the save's person index as soon as it is built.</param>
    public Task<SaveApplyResult> ApplyAsync(
        string decompressedSavePath, string databasePath, DateOnly? gameDate,
        IProgress<SaveApplyProgress>? progress = null, CancellationToken cancellationToken = default,
        string? preResolvedClientDbPath = null, Action<PersonIndexTable>? onPersonIndexReady = null)
        => Task.Run(() => Apply(decompressedSavePath, databasePath, gameDate, progress, cancellationToken,
            preResolvedClientDbPath, onPersonIndexReady), cancellationToken);

    private static SaveApplyResult Apply(
        string decompressedSavePath, string databasePath, DateOnly? gameDate,
        IProgress<SaveApplyProgress>? progress, CancellationToken cancellationToken,
        string? clientDbPath, Action<PersonIndexTable>? onPersonIndexReady)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(decompressedSavePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Without a game date nothing is done, not even the index build; the date feeds the save
        // header below.
        if (gameDate is not { } date)
            throw new InvalidDataException("The save's game date is not known, so its players cannot be applied.");
        var stopwatch = Stopwatch.StartNew();

        progress?.Report(new SaveApplyProgress("Building the person index"));
        int indexRows;
        // The callback runs while the save is still mapped, and the mapping is released before the
        // database is opened.
        using (var save = new MappedFile(decompressedSavePath))
        {
            var index = PersonIndexTable.Build(save);
            indexRows = index.Count;
            onPersonIndexReady?.Invoke(index);
        }
        cancellationToken.ThrowIfCancellationRequested();

        using var connection = BuildConnection.Open(databasePath);
        // Tables the database lacks are skipped, so the layer may hold only some of the four; only
        // players is required.
        var layer = new CareerLayer(new[] { "players", "clubs", "club_state", "meta" }
            .Where(table => Exists(connection, table))
            .Select(table => Load(connection, table)));
        var players = layer.Find("players")
            ?? throw new InvalidDataException("The database holds no players table to apply a save to.");
        // Snapshot of each player's DateOfBirth as text, keyed by UniqueId, taken before the
        // decode so changed dates can be counted.
        var before = Values(players, "DateOfBirth");
        var meta = Values(layer.Find("meta"), "Value", "Key");

        // The save plays on the database it is applied to, so its records take that game's layout.
        var game = meta.GetValueOrDefault("GameDatabaseVersion") is { } version
            ? PersonRecordLayout.GameOfDatabaseVersion(version) : null;
        // The header's version is the game number with ".0" appended, so a lookup returning 24
        // gives "24.0"; with no GameDatabaseVersion in meta, or no game for it, the version is
        // empty.
        var header = new SaveHeader(date, game is { } g ? g.ToString(CultureInfo.InvariantCulture) + ".0" : "",
            "", "", 0, [], 0, 0);
        var source = new SaveSource(Path.GetFileNameWithoutExtension(decompressedSavePath), decompressedSavePath,
            clientDbPath is null ? null : Path.GetFileName(clientDbPath),
            clientDbPath is null ? "no client database" : "chosen from the cache", DateTime.UtcNow);

        progress?.Report(new SaveApplyProgress("Applying to the database"));
        // Without a client database an empty path is passed.
        var decoded = SaveDecoder.Apply(layer, decompressedSavePath, clientDbPath ?? "", header, source,
            new SaveDecodeOptions(NameIds: false, ShippedIdentity: true), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // The players table is looked up again, so the counts read whatever table the layer holds
        // after the decode.
        players = layer.Find("players")!;
        var after = Values(players, "DateOfBirth");
        var located = Values(players, "SaveBioLocated");
        var ages = Values(players, "Age").Count(pair => pair.Value is not null);
        // Counts only players present before whose date text changed; a null date becoming a value
        // counts, a newly added player does not.
        var datesApplied = after.Count(pair => before.TryGetValue(pair.Key, out var was) && was != pair.Value);
        // A new player is one whose UniqueId was absent before; it counts only when SaveBioLocated
        // reads exactly "1".
        var insertedWithBio = after.Keys.Count(uid => !before.ContainsKey(uid) && located.GetValueOrDefault(uid) == "1");
        // Meta is read again because the counters used in the result are only there after the
        // decode.
        meta = Values(layer.Find("meta"), "Value", "Key");

        // Only players is emptied here before the write.
        using (var clear = connection.CreateCommand())
        {
            clear.CommandText = "DELETE FROM players;";
            clear.ExecuteNonQuery();
        }
        // Clubs and club_state are loaded for the decode but never written back.
        string[] written = ["players", "player_season_attributes", "meta"];
        CareerLayerSqliteWriter.Write(connection,
            new CareerLayer(written.Select(layer.Find).OfType<CareerTable>()), written);

        // A counter that is missing or not an integer counts as 0.
        int Count(string key) => int.TryParse(meta.GetValueOrDefault(key), out var n) ? n : 0;
        // Unresolved is Records minus Resolved and Updated is Resolved minus Added: 100 records,
        // 90 resolved and 5 added give 10 unresolved and 85 updated.
        return new SaveApplyResult(
            IndexRows: indexRows,
            LiveRecords: decoded.Records,
            Resolved: decoded.Resolved,
            Unresolved: decoded.Records - decoded.Resolved,
            Updated: decoded.Resolved - decoded.Added,
            NotInDatabase: decoded.Added,
            DatesApplied: datesApplied,
            Inserted: decoded.Added,
            InsertedNamed: insertedWithBio,
            Elapsed: stopwatch.Elapsed,
            GameDate: date,
            AgesComputed: ages,
            InsertedWithBio: insertedWithBio,
            ContestedBioBlocks: Count("SaveBioBlocksContested"),
            ClubCodesFromTeamLists: Count("SaveClubCodesFromTeamLists"),
            ClubCodesFromOrdering: Count("SaveClubCodesFromOrdering"),
            ClubCodesFromClubRecords: Count("SaveClubCodesFromClubRecords"),
            ClubCodesFromContracts: Count("SaveClubCodesFromContracts"),
            ContractsUpdated: Count("SaveContractsUpdated"),
            ContractJoinDatesApplied: Count("SaveContractJoinDatesUpdated"),
            WagesUpdated: Count("SaveWagesUpdated"),
            RetirementTableFound: meta.GetValueOrDefault("SaveRetirementTableFound") == "1",
            RetirementsMarked: Count("SaveRetirementsMarked"));
    }

    private static bool Exists(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $table;";
        command.Parameters.AddWithValue("$table", table);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>One table of the database, every row and column, as a layer table.</summary>
    private static CareerTable Load(SqliteConnection connection, string table)
    {
        string createSql;
        var columns = new List<(string, CareerColumnKind)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $table;";
            command.Parameters.AddWithValue("$table", table);
            // The cast relies on the table existing, which Exists has checked for every table
            // passed here.
            createSql = (string)command.ExecuteScalar()!;
            // The same command is reused, so its $table parameter still applies.
            command.CommandText = "SELECT name, type FROM pragma_table_info($table);";
            using var reader = command.ExecuteReader();
            // Each column's kind comes from its declared SQLite type.
            while (reader.Read())
                columns.Add((reader.GetString(0), CareerColumn.KindOfDeclaredType(reader.GetString(1))));
        }

        using var select = connection.CreateCommand();
        select.CommandText = $"SELECT COUNT(*) FROM \"{table}\";";
        // The table is sized from this count, and the loop below stops at that many rows even if
        // the reader returns more.
        var result = new CareerTable(table, createSql, columns, Convert.ToInt32(select.ExecuteScalar()));
        select.CommandText = $"SELECT {string.Join(", ", result.Columns.Select(c => $"\"{c.Name}\""))} FROM \"{table}\";";
        using (var rows = select.ExecuteReader())
        {
            for (var row = 0; rows.Read() && row < result.Rows; row++)
            {
                for (var i = 0; i < result.Columns.Count; i++)
                {
                    var column = result.Columns[i];
                    // The reader getter follows the column's kind: Integer uses GetInt64, Real
                    // uses GetDouble, and any other kind is read as text.
                    if (rows.IsDBNull(i)) column.SetNull(row);
                    else if (column.Kind == CareerColumnKind.Integer) column.SetInt(row, rows.GetInt64(i));
                    else if (column.Kind == CareerColumnKind.Real) column.SetReal(row, rows.GetDouble(i));
                    else column.SetText(row, rows.GetString(i));
                }
            }
        }
        return result;
    }

    /// <summary>A column's values as text, keyed by another column (the players' uid by default).</summary>
    private static Dictionary<string, string?> Values(CareerTable? table, string column, string key = "UniqueId")
    {
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (table is null)
            return values;
        // Names match ignoring case; if the key or value column is missing, the result is empty
        // rather than an error.
        var keys = table.Columns.FirstOrDefault(c => c.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        var read = table.Columns.FirstOrDefault(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
        if (keys is null || read is null)
            return values;
        // Numbers are formatted with the invariant culture, so snapshots taken before and after
        // the decode compare the same on any machine.
        string? Text(CareerColumn c, int row) => c.Kind switch
        {
            CareerColumnKind.Integer => c.GetInt(row)?.ToString(CultureInfo.InvariantCulture),
            CareerColumnKind.Real => c.GetReal(row)?.ToString(CultureInfo.InvariantCulture),
            _ => c.GetText(row),
        };
        // Rows whose key is null are skipped; on a repeated key, the later row's value wins.
        for (var row = 0; row < table.Rows; row++)
            if (Text(keys, row) is { } k)
                values[k] = Text(read, row);
        return values;
    }
}
