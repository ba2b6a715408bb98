/*
 * Produces a trimmed copy of a built SQLite database and can package any file as zstd with a
 * SHA256. Export starts from a fresh output file and attaches the build as "src". It recreates
 * players from the build's column metadata, dropping every excluded score column, then copies each
 * listed table that exists in the build by replaying its stored DDL and inserting its rows. The
 * build stays attached until the output's meta and player count are read, and the output is
 * compacted only after it is detached. Every helper works on the single connection Export opened.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using IxreVia.Contracts;
using IxreVia.Contracts.Import;
using Microsoft.Data.Sqlite;
using ZstdSharp;

namespace FMPlayerDb;

/// <summary>
/// Cuts the base layer out of a built database.
///
/// Three things make the cut:
///
///   1. Only the tables on the copy list (plus players) are carried over.
///   2. players loses its score columns (see ExcludedPlayerColumns).
///   3. players keeps its column order: the remaining columns are recreated in the order the
///      build declared them.
/// </summary>
public static class BaseLayerExporter
{
    // Tables copied whole from the build, after players.
    public static IReadOnlyList<string> CopiedTables { get; } = new List<string>
    {
        "meta",
        "clubs",
        "competitions",
        "club_state",
        "nation_transfer_value_band",
        "club_rivalry",
        "save_squads",
        "save_squad_players",
        "save_team_codes",
        "save_interest",
        "manager_trophies",
        "player_season_stats",
        "player_season_attributes",
        "import_log",
    }.Concat(PlayerDbSchema.PermitTables).ToArray();

    // Per-season tables: the ones that can be copied without the rows of given seasons.
    public static IReadOnlyList<string> SeasonTables { get; } = ["player_season_stats", "player_season_attributes"];

    private static readonly HashSet<string> NeverOmitted = new(StringComparer.OrdinalIgnoreCase)
    {
        "players",
        "club_state",
        "meta",
        "save_squads",
        "save_squad_players",
        "save_team_codes",
        "save_interest",
        "manager_trophies",
        "player_season_stats",
        "player_season_attributes",
    };

    // Player score columns. Matched by name rather than by table, so a shape that gains a score
    // column inherits the rule.
    public static IReadOnlySet<string> ExcludedPlayerColumns { get; } = BuildExcluded();

    private static HashSet<string> BuildExcluded()
    {
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, _) in PlayerScoreColumns.All)
        {
            _ = excluded.Add(column);
        }

        foreach (var (column, _) in MatchEngineScoreColumns.All)
        {
            _ = excluded.Add(column);
        }

        foreach (var (column, _) in MatchEngineSkillScoreColumns.All)
        {
            _ = excluded.Add(column);
        }

        foreach (var (column, _) in JoinLikelihoodColumns.All)
        {
            _ = excluded.Add(column);
        }

        foreach (var (column, _) in SquadFitColumns.All)
        {
            _ = excluded.Add(column);
        }

        foreach (var (column, _) in LikelyPriceColumns.All)
        {
            _ = excluded.Add(column);
        }

        // Names listed in LikelyPriceColumns.Retired are added too, so a build that still carries
        // them does not pass them into the export.
        foreach (var column in LikelyPriceColumns.Retired)
        {
            _ = excluded.Add(column);
        }

        return excluded;
    }

    /// <summary>
    /// Writes the base layer to outputPath, replacing it.
    ///
    /// The built database is attached as "src" and only read; the output is written with
    /// journaling off and compacted with VACUUM at the end.
    /// </summary>
    public static BaseLayerExport Export(string builtDbPath, string outputPath, IProgress<string>? progress = null)
    {
        if (!File.Exists(builtDbPath))
        {
            throw new FileNotFoundException("No built database to export.", builtDbPath);
        }

        // GetFullPath makes sure a bare file name still yields a directory. DeleteOutput also
        // removes the -journal, -wal and -shm siblings, so no leftover sidecar file is applied to
        // the new database.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        DeleteOutput(outputPath);

        // With pooling off, Close really releases the file, so the FileInfo length read afterwards
        // is the size of the finished file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = outputPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // With journaling and syncing off, a failure partway through can leave a damaged output;
        // rerunning replaces it, because the output is deleted first. Foreign keys are off so that
        // inserting tables in list order never trips a reference check.
        Execute(connection, "PRAGMA journal_mode = OFF;");
        Execute(connection, "PRAGMA synchronous = OFF;");
        Execute(connection, "PRAGMA foreign_keys = OFF;");

        using (var attach = connection.CreateCommand())
        {
            // The build path is bound as a parameter, so quotes in the path cannot break the
            // statement.
            attach.CommandText = "ATTACH DATABASE $path AS src;";
            _ = attach.Parameters.AddWithValue("$path", builtDbPath);
            _ = attach.ExecuteNonQuery();
        }

        // The name set ignores case. Only players is required; any listed table missing from the
        // build is reported and skipped.
        var sourceTables = ReadTableNames(connection, "src");
        if (!sourceTables.Contains("players"))
        {
            throw new InvalidOperationException($"{builtDbPath} has no players table.");
        }

        progress?.Report("Exporting players");
        var columnCount = ExportPlayers(connection);

        foreach (var table in CopiedTables)
        {
            if (!sourceTables.Contains(table))
            {
                progress?.Report($"Skipping {table} (not in this database)");
                continue;
            }

            progress?.Report($"Exporting {table}");
            CopyTable(connection, table);
        }

        // Both values are read from the output, so they describe what was exported rather than the
        // build.
        var meta = ReadMeta(connection, "main");
        var playerCount = Count(connection, "main.players");

        Execute(connection, "DETACH DATABASE src;");
        progress?.Report("Compacting");
        Execute(connection, "VACUUM;");
        connection.Close();

        // The size is the file after VACUUM; for example 52,428,800 bytes is reported as 50.0 MB.
        var size = new FileInfo(outputPath).Length;
        progress?.Report($"Exported {playerCount:N0} players ({columnCount} columns), {size / (1024.0 * 1024):F1} MB");

        return new BaseLayerExport(
            outputPath,
            size,
            playerCount,
            meta,
            [],
            []);
    }

    /// <summary>Compresses a file to zstd level 9 and returns the hex SHA256 of the compressed bytes.</summary>
    public static string Compress(string path, string zstPath)
    {
        using var input = File.OpenRead(path);
        return Compress(input, zstPath);
    }

    /// <summary>
    /// Compresses a stream to a zstd file at zstPath and returns the hex SHA256 of the compressed
    /// bytes. The hash is read back off the written file rather than hashed in flight, and the
    /// input is streamed rather than held in memory.
    /// </summary>
    public static string Compress(Stream input, string zstPath)
    {
        ArgumentNullException.ThrowIfNull(input);

        _ = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zstPath))!);

        {
            // FileMode.Create truncates any existing file. ReadWrite is needed because the same
            // stream is rewound and hashed after writing.
            using var output = new FileStream(zstPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            // The compressor is disposed in its own block before hashing, which writes the end of
            // the zstd frame to output; hashing earlier would miss those bytes.
            using (var compressor = new CompressionStream(output, level: 9))
            {
                input.CopyTo(compressor);
            }

            output.Flush();
            // Hashing starts from position 0, so the digest covers the whole file; the result is
            // 64 lowercase hex characters.
            output.Position = 0;
            return Convert.ToHexString(SHA256.HashData(output)).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Builds the players DDL from column metadata instead of the stored DDL, because the stored
    /// text would still declare the excluded columns. Returns the number of columns kept.
    /// </summary>
    private static int ExportPlayers(SqliteConnection connection)
    {
        var columns = ReadTableInfo(connection, "src", "players")
            .Where(column => !ExcludedPlayerColumns.Contains(column.Name))
            .ToList();
        var collations = ReadCollations(connection, "src", "players");
        var primaryKey = columns.Where(c => c.PrimaryKey > 0).OrderBy(c => c.PrimaryKey).ToList();

        var ddl = new System.Text.StringBuilder("CREATE TABLE players (\n");
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            _ = ddl.Append("    ").Append(Quote(column.Name));
            // An untyped column reports an empty type, so nothing is appended after its name.
            if (column.Type.Length > 0)
            {
                _ = ddl.Append(' ').Append(column.Type);
            }

            if (primaryKey.Count == 1 && column.PrimaryKey > 0)
            {
                _ = ddl.Append(" PRIMARY KEY");
            }

            if (column.NotNull)
            {
                _ = ddl.Append(" NOT NULL");
            }

            // table_info returns the default as its SQL expression text, so it is appended
            // verbatim.
            if (column.Default is not null)
            {
                _ = ddl.Append(" DEFAULT ").Append(column.Default);
            }

            if (collations.TryGetValue(column.Name, out var collation))
            {
                _ = ddl.Append(" COLLATE ").Append(collation);
            }

            // A comma follows every column except the last, and the last also gets one when a
            // composite-key line comes after it.
            if (i < columns.Count - 1 || primaryKey.Count > 1)
            {
                _ = ddl.Append(',');
            }

            _ = ddl.Append('\n');
        }

        if (primaryKey.Count > 1)
        {
            _ = ddl.Append("    PRIMARY KEY (")
                .Append(string.Join(", ", primaryKey.Select(c => Quote(c.Name))))
                .Append(")\n");
        }

        _ = ddl.Append(");");
        Execute(connection, ddl.ToString());

        var names = string.Join(", ", columns.Select(c => Quote(c.Name)));
        // The column list is spelled out on both sides, so values land by name and the excluded
        // columns are never read from the build.
        Execute(connection, $"INSERT INTO main.players ({names}) SELECT {names} FROM src.players;");
        return columns.Count;
    }

    private static List<ColumnInfo> ReadTableInfo(SqliteConnection connection, string schema, string table)
    {
        var result = new List<ColumnInfo>();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA {schema}.table_info({Quote(table)});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The ordinals are table_info's name, type, notnull, dflt_value and pk columns; a null
            // type becomes "".
            result.Add(new ColumnInfo(
                reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2),
                reader.GetInt64(3) != 0,
                reader.IsDBNull(4) ? null : reader.GetString(4),
                (int)reader.GetInt64(5)));
        }

        return result;
    }

    // PRAGMA table_info does not report collation, so it is lifted out of the stored DDL.
    private static Dictionary<string, string> ReadCollations(SqliteConnection connection, string schema, string table)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sqlText = ReadCreateSql(connection, schema, table);
        if (sqlText is null)
        {
            return result;
        }

        // Line comments are stripped first so that a commented-out COLLATE is not picked up. For
        // example ", Name TEXT NOT NULL COLLATE nocase" yields Name → NOCASE. Only unquoted column
        // names are matched, and only when no comma or parenthesis stands between the name and
        // COLLATE.
        var scan = Regex.Replace(sqlText, @"--[^\r\n]*", "");
        foreach (Match match in Regex.Matches(scan, @"[(,]\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)\s+[^,()]*?\bCOLLATE\s+(?<collation>[A-Za-z_]+)", RegexOptions.IgnoreCase))
        {
            result[match.Groups["name"].Value] = match.Groups["collation"].Value.ToUpperInvariant();
        }

        return result;
    }

    /// <param name="skipSeasons">
    /// When non-empty, rows whose Season is in this collection are not copied; when null or empty,
    /// the whole table is copied.
    /// </param>
    private static void CopyTable(SqliteConnection connection, string table, IReadOnlyCollection<string>? skipSeasons = null)
    {
        // The DDL comes from the build's own sqlite_master; only the table name is rewritten to
        // target the main schema.
        var ddl = ReadCreateSql(connection, "src", table)
            ?? throw new InvalidOperationException($"No DDL for {table} in the source database.");

        // This matches CREATE TABLE, an optional IF NOT EXISTS, and a name that is double-quoted,
        // bracketed, backticked or bare. The whole head is replaced by main."table", so the table
        // is created in the output under its listed name, and the rest of the DDL is kept as the
        // build wrote it.
        const string createHead = @"^\s*CREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?(?:""[^""]+""|\[[^\]]+\]|`[^`]+`|[A-Za-z_][A-Za-z0-9_]*)";
        var rewritten = Regex.Replace(
            ddl,
            createHead,
            $"CREATE TABLE main.{Quote(table)}",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        Execute(connection, rewritten);

        // A throw here names the table and shows the start of the rewritten DDL.
        if (!ReadTableNames(connection, "main").Contains(table))
        {
            throw new InvalidOperationException($"Creating {table} in the export did not take. DDL began: {rewritten[..Math.Min(80, rewritten.Length)]}");
        }

        // SELECT * lines up because the output table was created from the same DDL, so its columns
        // are in the same order.
        if (skipSeasons is null || skipSeasons.Count == 0)
        {
            Execute(connection, $"INSERT INTO main.{Quote(table)} SELECT * FROM src.{Quote(table)};");
            return;
        }

        using var copy = connection.CreateCommand();
        // Each season gets its own parameter; for {"2023","2024"} the clause becomes NOT IN ($s0,
        // $s1). Rows whose Season is NULL are kept explicitly, since NOT IN yields NULL for them
        // and would drop them.
        var parameterNames = skipSeasons.Select((_, i) => $"$s{i}").ToArray();
        copy.CommandText =
            $"INSERT INTO main.{Quote(table)} SELECT * FROM src.{Quote(table)} " +
            $"WHERE Season IS NULL OR Season NOT IN ({string.Join(", ", parameterNames)});";
        var index = 0;
        foreach (var season in skipSeasons)
        {
            _ = copy.Parameters.AddWithValue(parameterNames[index++], season);
        }

        _ = copy.ExecuteNonQuery();
    }

    private static string? ReadCreateSql(SqliteConnection connection, string schema, string table)
    {
        using var command = connection.CreateCommand();
        // Only the schema is spliced into the text, and the table name is bound. When there is no
        // such table, ExecuteScalar returns null and the method returns null.
        command.CommandText = $"SELECT sql FROM {schema}.sqlite_master WHERE type = 'table' AND name = $name;";
        _ = command.Parameters.AddWithValue("$name", table);
        return command.ExecuteScalar() as string;
    }

    private static HashSet<string> ReadTableNames(SqliteConnection connection, string schema)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT name FROM {schema}.sqlite_master WHERE type = 'table';";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            _ = names.Add(reader.GetString(0));
        }

        return names;
    }

    private static Dictionary<string, string> ReadMeta(SqliteConnection connection, string schema)
    {
        // Keys compare exactly, including case; NULL values become "", and a repeated key keeps
        // its last value.
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT Key, Value FROM {schema}.meta;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            meta[reader.GetString(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
        }

        return meta;
    }

    private static int Count(SqliteConnection connection, string qualifiedTable)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT(*) FROM {qualifiedTable};";
        // COUNT(*) comes back as a 64-bit value, and Convert.ToInt32 throws OverflowException
        // above int.MaxValue.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static void DeleteOutput(string outputPath)
    {
        foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
        {
            var candidate = outputPath + suffix;
            if (File.Exists(candidate))
            {
                File.Delete(candidate);
            }
        }
    }

    /// <summary>
    /// Holds one table_info row; PrimaryKey is the column's 1-based key position, or 0 if the
    /// column is not part of the key.
    /// </summary>
    private sealed record ColumnInfo(string Name, string Type, bool NotNull, string? Default, int PrimaryKey);
}
