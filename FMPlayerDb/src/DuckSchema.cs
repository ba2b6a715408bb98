using System.Data.Common;
using DuckDB.NET.Data;

namespace FMPlayerDb;

/// <summary>
/// The career file's schema in DuckDB: the tables of <see cref="PlayerDbSchema"/>, ported through
/// <see cref="DuckDdl.CreateTable"/>, the columns the derived passes add, and the filter tables
/// the search reads.
/// </summary>
/// <remarks>
/// The DuckDB twin of <see cref="PlayerDbSchema"/>, which stays the one place the table
/// definitions are written. Secondary indexes are left out: DuckDB scans a column without one,
/// and an index only slows the bulk writes. Keys stay, since the upserts rely on them.
/// </remarks>
public static class DuckSchema
{
    /// <summary>The tables <see cref="MissingColumns(DbConnection)"/> checks.</summary>
    private static readonly string[] CheckedTables = { "players", "competitions", "clubs", "club_state" };

    /// <summary>Qualified columns a file may lack without being reported as missing.</summary>
    private static readonly HashSet<string> OptionalColumns = new(StringComparer.Ordinal)
    {
        "players.HolderOrdinal",
    };

    /// <summary>The numeric column types the filter tables copy.</summary>
    private static readonly HashSet<string> FilterTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "BIGINT", "INTEGER", "DOUBLE",
    };

    /// <summary>Every table's SQLite definition by name, with the indexes on it.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Definitions = new(ReadDefinitions);

    /// <summary>The columns a fresh <see cref="Create"/> makes in each checked table.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string[]>> ExpectedColumns = new(BuildExpectedColumns);

    /// <summary>
    /// Creates every table a career file starts with, adds the season, permit, eligibility and
    /// import-log columns, and stamps the schema version into meta last.
    /// </summary>
    public static void Create(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        Run(connection, DuckDdl.CreateTable(PlayerDbSchema.CreateTables, null, indexes: false));
        EnsureTable(connection, "player_season_stats");
        EnsureTable(connection, "player_season_attributes");
        Run(connection, DuckDdl.CreateTable(PlayerDbSchema.CreatePermitTables, null, indexes: false));
        EnsureEligibilityColumns(connection);
        EnsureTable(connection, "import_log");
        DuckBuild.WriteMeta(connection, [new("SchemaVersion", PlayerDbSchema.SchemaVersion)]);
    }

    /// <summary>
    /// Creates <paramref name="table"/> from its definition when the file lacks it, and brings the
    /// season tables' columns up to date. A table that exists keeps its rows.
    /// </summary>
    public static void EnsureTable(DbConnection connection, string table)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        string definition = Definitions.Value.TryGetValue(table, out string? known)
            ? known
            : FMPlayerDb.Decode.CareerSchema.TableSql(table);
        Run(connection, DuckDdl.CreateTable(definition, null, indexes: false));

        switch (table)
        {
            case "player_season_stats":
                // Every detailed-stat column goes in as INTEGER, whatever type its list pairs it with.
                AddMissing(connection, table, DetailedStatColumns.All.Select(static column =>
                    {
                        var (name, _) = column;
                        return (name, "INTEGER");
                    })
                    .Concat(PlayerDbSchema.RingColumns)
                    .Concat(PlayerDbSchema.PositionListColumns)
                    .Append((PlayerDbSchema.CompetitionTierColumn, "TEXT COLLATE NOCASE"))
                    .Concat(PlayerDbSchema.AverageRatingColumns));
                // Every path that ensures the stats table also ensures the percentile table.
                EnsureTable(connection, PlayerDbSchema.SeasonPercentileTable);
                break;
            case "player_season_attributes":
                AddMissing(connection, table, IxreVia.Contracts.PlayerAttributeSnapshotColumns.All);
                break;
        }
    }

    /// <summary>Every expected column of the checked tables that the file lacks, as <c>table.column</c>.</summary>
    public static IReadOnlyList<string> MissingColumns(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return MissingColumns(table => DuckBuild.Columns(connection, table));
    }

    /// <summary>
    /// Every expected column of the checked tables absent from what <paramref name="readColumns"/>
    /// reports, as <c>table.column</c>. Extra columns say nothing.
    /// </summary>
    public static IReadOnlyList<string> MissingColumns(Func<string, IReadOnlySet<string>> readColumns)
    {
        ArgumentNullException.ThrowIfNull(readColumns);
        var missing = new List<string>();
        foreach (string table in CheckedTables)
        {
            IReadOnlySet<string> present = readColumns(table);
            missing.AddRange(ExpectedColumns.Value[table]
                .Where(column => !present.Contains(column))
                .Select(column => table + "." + column)
                .Where(qualified => !OptionalColumns.Contains(qualified)));
        }

        return missing;
    }

    /// <summary>
    /// Adds the score, likelihood-to-join, price and squad-fit columns an older file lacks,
    /// returning how many were added.
    /// </summary>
    public static int EnsureComputedColumns(DbConnection connection) =>
        EnsureScoreColumns(connection) + EnsureJoinLikelihoodColumns(connection)
        + EnsureLikelyPriceColumns(connection) + EnsureSquadFitColumns(connection);

    public static int EnsureScoreColumns(DbConnection connection)
        => AddMissing(connection, "players", IxreVia.Contracts.PlayerScoreColumns.All);

    public static int EnsureJoinLikelihoodColumns(DbConnection connection)
        => AddMissing(connection, "players", IxreVia.Contracts.JoinLikelihoodColumns.All);

    public static int EnsureLikelyPriceColumns(DbConnection connection)
        => AddMissing(connection, "players", IxreVia.Contracts.LikelyPriceColumns.All);

    public static int EnsureSquadFitColumns(DbConnection connection)
        => AddMissing(connection, "players", IxreVia.Contracts.SquadFitColumns.All);

    /// <summary>Adds any imported, work-permit or registration column an older file lacks.</summary>
    public static int EnsureEligibilityColumns(DbConnection connection)
        => AddMissing(connection, "players", FMPlayerDb.Decode.CareerSchema.ImportedPlayerColumns
            .Concat(IxreVia.Contracts.WorkPermitColumns.All)
            .Concat(IxreVia.Contracts.RegistrationColumns.All)
            .Select(static column =>
            {
                var (name, type) = column;
                return (name, type);
            }));

    /// <summary>Replaces <c>player_projection</c> with an empty table of the given attribute columns.</summary>
    public static void CreateProjectionTable(DbConnection connection, IReadOnlyList<string> attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        // ProjectionTableSql refuses an empty list before anything is dropped.
        string definition = PlayerDbSchema.ProjectionTableSql(attributes);
        Run(connection, "DROP TABLE IF EXISTS player_projection;\n" + DuckDdl.CreateTable(definition));
    }

    /// <summary>
    /// Rebuilds the filter table and the names table off <c>players</c>, and the projection filter
    /// table where <c>player_projection</c> exists, then refreshes their statistics.
    /// </summary>
    public static void RebuildFilterTables(DbConnection connection, Action<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        progress?.Invoke(PlayerDbSchema.FilterTable);
        RebuildFilterTable(connection, PlayerDbSchema.FilterTable, "players", "UniqueId", column => column);

        progress?.Invoke(PlayerDbSchema.NamesTable);
        RebuildNamesTable(connection);

        var filtered = new List<string> { PlayerDbSchema.FilterTable };
        // With no projection, an existing projection filter table is not touched.
        if (DuckBuild.TableExists(connection, "player_projection"))
        {
            progress?.Invoke(PlayerDbSchema.ProjectionFilterTable);
            RebuildFilterTable(connection, PlayerDbSchema.ProjectionFilterTable, "player_projection", "UniqueId",
                IxreVia.Contracts.PlayerProjectionColumns.Max);
            filtered.Add(PlayerDbSchema.ProjectionFilterTable);
        }

        progress?.Invoke("ANALYZE");
        foreach (string table in filtered)
        {
            Run(connection, $"ANALYZE {table};");
        }
    }

    /// <summary>Drops the filter, projection filter and names tables, and any half-built copy of them.</summary>
    public static void DropFilterTables(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        Run(connection, $"""
            DROP TABLE IF EXISTS {PlayerDbSchema.FilterTable};
            DROP TABLE IF EXISTS {PlayerDbSchema.FilterTable}_building;
            DROP TABLE IF EXISTS {PlayerDbSchema.ProjectionFilterTable};
            DROP TABLE IF EXISTS {PlayerDbSchema.ProjectionFilterTable}_building;
            DROP TABLE IF EXISTS {PlayerDbSchema.NamesTable};
            DROP TABLE IF EXISTS {PlayerDbSchema.NamesTable}_building;
            """);
    }

    /// <summary>
    /// Fills <c>StartingCurrentAbility</c> where unset and brings both growth columns up to date,
    /// returning how many rows the second step changed.
    /// </summary>
    /// <remarks>
    /// The same figures as <see cref="PlayerDbSchema.RefreshGrowthColumns"/>. SQLite's two-argument
    /// MAX and MIN give NULL for a NULL argument where DuckDB's GREATEST and LEAST skip it, so a
    /// NULL current ability is tested for explicitly.
    /// </remarks>
    public static int RefreshGrowthColumns(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        const string growth = """
            CASE WHEN PotentialAbility > 0 AND CurrentAbility IS NOT NULL
                 THEN GREATEST(PotentialAbility - CurrentAbility, 0) END
            """;
        const string percentage = """
            CASE WHEN PotentialAbility > 0 AND PotentialAbility > StartingCurrentAbility
                      AND CurrentAbility IS NOT NULL
                 THEN LEAST(100.0, GREATEST(0.0,
                      100.0 * CAST(PotentialAbility - CurrentAbility AS DOUBLE)
                            / (PotentialAbility - StartingCurrentAbility))) END
            """;
        DuckBuild.Execute(connection,
            "UPDATE players SET StartingCurrentAbility = CurrentAbility WHERE StartingCurrentAbility IS NULL;");
        return DuckBuild.Execute(connection,
            $"UPDATE players SET GrowthLeft = ({growth}), GrowthLeftPercentage = ({percentage}) " +
            $"WHERE GrowthLeft IS DISTINCT FROM ({growth}) OR GrowthLeftPercentage IS DISTINCT FROM ({percentage});");
    }

    /// <summary>
    /// Derives <c>WeightKg</c> from height and body type, returning how many rows changed: height
    /// in metres squared times the body type's factor, truncated as SQLite's cast truncates (a
    /// DuckDB cast would round).
    /// </summary>
    public static int RefreshWeightColumn(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        const string weight = """
            CASE WHEN HeightCm > 0 AND BodyType BETWEEN 1 AND 5
                 THEN CAST(TRUNC(HeightCm * HeightCm
                           * (CASE BodyType WHEN 1 THEN 19.0 WHEN 2 THEN 20.5 WHEN 3 THEN 23.5
                                            WHEN 4 THEN 26.5 ELSE 29.5 END)
                           / 10000.0) AS BIGINT) END
            """;
        return DuckBuild.Execute(connection,
            $"UPDATE players SET WeightKg = ({weight}) WHERE WeightKg IS DISTINCT FROM ({weight});");
    }

    /// <summary>Adds each listed column the table lacks, returning how many were added.</summary>
    private static int AddMissing(DbConnection connection, string table, IEnumerable<(string Name, string Type)> columns)
    {
        ArgumentNullException.ThrowIfNull(connection);
        HashSet<string> present = DuckBuild.Columns(connection, table);
        int added = 0;
        foreach (var (name, type) in columns)
        {
            // Add both tests and records the name, so a name in two lists is added once.
            if (!present.Add(name))
            {
                continue;
            }

            Run(connection, $"ALTER TABLE {table} ADD COLUMN {DuckSql.Ident(name)} {DuckDdl.ColumnType(type)};");
            added++;
        }

        return added;
    }

    /// <summary>
    /// Copies <see cref="PlayerDbSchema.FilterColumns"/> that the source holds as numbers into a
    /// table built beside its target and renamed into place.
    /// </summary>
    private static void RebuildFilterTable(DbConnection connection, string name, string source, string key,
        Func<string, string> sourceName)
    {
        IReadOnlyDictionary<string, string> types = DuckBuild.ColumnTypes(connection, source);
        (string Name, string Type)[] kept = PlayerDbSchema.FilterColumns
            .Select(sourceName)
            .Where(column => !column.Equals(key, StringComparison.OrdinalIgnoreCase)
                && types.TryGetValue(column, out string? type) && FilterTypes.Contains(type))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(column => (column, types[column]))
            .ToArray();
        string list = string.Join(", ", kept.Select(column => DuckSql.Ident(column.Name)));
        string building = name + "_building";
        Run(connection, $"""
            DROP TABLE IF EXISTS {building};
            {DuckDdl.CreateTable(PlayerDbSchema.FilterTableSql(building, key, kept))}
            INSERT INTO {building} ({key}{(kept.Length == 0 ? "" : ", " + list)})
            SELECT {key}{(kept.Length == 0 ? "" : ", " + list)} FROM {source};
            DROP TABLE IF EXISTS {name};
            ALTER TABLE {building} RENAME TO {name};
            """);
    }

    /// <summary>
    /// Copies the name columns off <c>players</c>, or drops the names table where one of them is
    /// missing, so a reader finds all of them or no table.
    /// </summary>
    private static void RebuildNamesTable(DbConnection connection)
    {
        string building = PlayerDbSchema.NamesTable + "_building";
        IReadOnlyDictionary<string, string> types = DuckBuild.ColumnTypes(connection, "players");
        if (!PlayerDbSchema.NameColumns.All(types.ContainsKey))
        {
            Run(connection, $"DROP TABLE IF EXISTS {PlayerDbSchema.NamesTable}; DROP TABLE IF EXISTS {building};");
            return;
        }

        string list = string.Join(", ", PlayerDbSchema.NameColumns);
        Run(connection, $"""
            DROP TABLE IF EXISTS {building};
            {DuckDdl.CreateTable(PlayerDbSchema.NamesTableSql(building))}
            INSERT INTO {building} (UniqueId, {list}) SELECT UniqueId, {list} FROM players;
            DROP TABLE IF EXISTS {PlayerDbSchema.NamesTable};
            ALTER TABLE {building} RENAME TO {PlayerDbSchema.NamesTable};
            """);
    }

    /// <summary>
    /// The definitions of every table the schema knows, by name: the base tables, the permit
    /// tables, the season tables and the save tables, each with the indexes on it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadDefinitions()
    {
        var definitions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] scripts =
        [
            PlayerDbSchema.CreateTables,
            PlayerDbSchema.CreatePermitTables,
            PlayerDbSchema.CreateDetailedStatsTable,
            PlayerDbSchema.CreatePlayerAttributeSnapshotTable,
            PlayerDbSchema.CreatePlayerSeasonPositionsTable,
            PlayerDbSchema.SeasonPercentileTableSql,
            PlayerDbSchema.ImportLogTableSql,
            PlayerDbSchema.CreateSaveTeamCodesTable,
            PlayerDbSchema.CreateSaveInterestTable,
            PlayerDbSchema.CreateSaveMatchExposureTable,
            PlayerDbSchema.CreateSaveTrainingRecordsTable,
            PlayerDbSchema.CreateSaveRoleRatingsTable,
            PlayerDbSchema.CreateSaveTacticsTables,
            PlayerDbSchema.CreateSavePersonRelationshipTable,
            PlayerDbSchema.CreateSavePersonLanguageTable,
            PlayerDbSchema.CreateSavePersonLanguageLevelTable,
            PlayerDbSchema.CreateSavePersonNationFamiliarityTable,
            PlayerDbSchema.CreateSaveSquadDynamicsTable,
        ];
        foreach (string statement in scripts.SelectMany(DuckDdl.Statements))
        {
            string[] words = statement.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3 || !words[0].Equals("CREATE", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // CREATE TABLE [IF NOT EXISTS] name (..., or CREATE [UNIQUE] INDEX ... ON table(...).
            int on = Array.FindIndex(words, word => word.Equals("ON", StringComparison.OrdinalIgnoreCase));
            string table = words[1].Equals("TABLE", StringComparison.OrdinalIgnoreCase)
                ? words[words[2].Equals("IF", StringComparison.OrdinalIgnoreCase) ? 5 : 2]
                : on >= 0 && on + 1 < words.Length ? words[on + 1] : "";
            table = table.Split('(')[0];
            if (table.Length == 0)
            {
                continue;
            }

            // The first definition of a table wins; its indexes follow it.
            if (words[1].Equals("TABLE", StringComparison.OrdinalIgnoreCase))
            {
                definitions.TryAdd(table, statement + ";\n");
            }
            else if (definitions.TryGetValue(table, out string? existing))
            {
                definitions[table] = existing + statement + ";\n";
            }
        }

        return definitions;
    }

    /// <summary>The columns this build creates, read off a fresh in-memory database.</summary>
    private static IReadOnlyDictionary<string, string[]> BuildExpectedColumns()
    {
        using var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        Create(connection);
        return CheckedTables.ToDictionary(
            table => table,
            table => DuckBuild.ColumnTypes(connection, table).Keys.ToArray(),
            StringComparer.Ordinal);
    }

    private static void Run(DbConnection connection, string sql)
    {
        if (!string.IsNullOrWhiteSpace(sql))
        {
            DuckBuild.Execute(connection, sql);
        }
    }
}
