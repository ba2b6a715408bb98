using System.Data.Common;
using System.Diagnostics;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using FMPlayerDb;
using FMTools.Development;
using FMTools.Models;
using FMTools.Projection;
using FMTools.Suitability;

namespace FMScoring;

/// <summary>
///     Projects every player with attributes to the ability he can reach within one season and scores him as he
///     would be at that point. The target is the higher of his current ability and his potential ceiling.
///     <para>
///         The work is paged by <c>UniqueId</c>. Several pages are projected at once, and the oldest is written
///         once the queue is full, so results are written back in ascending <c>UniqueId</c> order. Answers the
///         previous build already gave are reused while sampled fresh answers reproduce them.
///     </para>
///     <para>
///         Without a projector the previous build's table is kept where possible, and otherwise the table is left
///         empty with a note that the projection is unavailable.
///     </para>
/// </summary>
public sealed class PlayerProjectionPass
{
    /// <summary>Maps a position's type name to the key of its scored group.</summary>
    private static readonly Dictionary<string, string> PositionKeys =
        RolePlaybook.Groups.ToDictionary(static group => group.PositionId, static group => group.Key, StringComparer.Ordinal);
    /// <param name="projector">The engine to project with, or <c>null</c> when there is none.</param>
    public PlayerProjectionPass(IBatchAttributeProjector? projector = null, SuitabilityScoringProfile? profile = null)
    {
        _projector = projector;
        _profile = profile;
    }

    private readonly IBatchAttributeProjector? _projector;
    private readonly SuitabilityScoringProfile? _profile;

    /// <summary>
    ///     The database's <c>meta</c> key recording the game date the projection stands for, and the key recording
    ///     whether the table was carried over from an earlier build rather than projected in this one.
    /// </summary>
    public const string ProjectionAsOfGameDateKey = "ProjectionAsOfGameDate";

    /// <inheritdoc cref="ProjectionAsOfGameDateKey" />
    public const string ProjectionCarriedForwardKey = "ProjectionCarriedForward";

    /// <summary>Rows read and projected per page.</summary>
    const int PageSize = 20_000;

    /// <summary>Pages projected at once; the oldest is written once this many are queued.</summary>
    const int PagesInFlight = 3;

    /// <summary>The fewest rows a calibration part is given, and the most parts one write runs.</summary>
    const int MinimumPart = 10_000;

    const int MaximumParts = 6;

    /// <summary>The number of fixed columns read before the position ratings.</summary>
    const int FixedColumns = 17;

    /// <summary>The attribute columns follow the position columns in one result set.</summary>
    static string BuildSelect(IReadOnlyList<string> attributes)
    {
        List<string> columns =
        [
            "UniqueId",
            "PositionSummary",
            "Age",
            "CurrentAbility",
            "PotentialAbility",
            "PotentialAbilityMax",
            "Professionalism",
            "Ambition",
            "Pressure",
            "Temperament",
            "Controversy",
            "Adaptability",
            "HeightCm",
            "CurrentReputation",
            "InjuryProneness",
            "Versatility",
            "PotentialAbilityIsRange",
        ];
        columns.AddRange(RolePlaybook.PositionColumns);
        columns.AddRange(attributes);
        // Paging is keyset paging: each page starts after the last UniqueId read and is ordered by
        // it. Rows are therefore neither repeated nor skipped between pages.
        return "SELECT " + string.Join(", ", columns) + " FROM players WHERE UniqueId > $after ORDER BY UniqueId LIMIT $limit;";
    }

    static PlayerProjectionInput ReadInput(DbDataReader row)
    {
        long uniqueId = row.GetInt64(0);
        string positionSummary = row.IsDBNull(1) ? string.Empty : row.GetString(1);
        int age = row.IsDBNull(2) ? 0 : row.GetInt32(2);
        int currentAbility = row.IsDBNull(3) ? 0 : row.GetInt32(3);
        int potentialAbility = row.IsDBNull(4) ? 0 : row.GetInt32(4);
        int potentialAbilityMax = row.IsDBNull(5) ? 0 : row.GetInt32(5);
        int professionalism = row.IsDBNull(6) ? 0 : row.GetInt32(6);
        int ambition = row.IsDBNull(7) ? 0 : row.GetInt32(7);
        int pressure = row.IsDBNull(8) ? 0 : row.GetInt32(8);
        int temperament = row.IsDBNull(9) ? 0 : row.GetInt32(9);
        int controversy = row.IsDBNull(10) ? 0 : row.GetInt32(10);
        int adaptability = row.IsDBNull(11) ? 0 : row.GetInt32(11);
        int heightCm = row.IsDBNull(12) ? 0 : row.GetInt32(12);
        int reputation = row.IsDBNull(13) ? 0 : row.GetInt32(13);
        int injuryProneness = row.IsDBNull(14) ? 0 : row.GetInt32(14);
        int versatility = row.IsDBNull(15) ? 0 : row.GetInt32(15);
        // A null flag, or one equal to 0, reads as no declared range.
        bool rangeDeclared = !row.IsDBNull(16) && row.GetInt32(16) != 0;

        int[] positionRatings = new int[RolePlaybook.PositionColumns.Length];
        for (int slot = 0; slot < positionRatings.Length; slot++)
        {
            // The position ratings sit right after the FixedColumns leading columns. FixedColumns
            // must equal the count of fixed names in BuildSelect.
            int column = FixedColumns + slot;
            positionRatings[slot] = row.IsDBNull(column) ? 0 : row.GetInt32(column);
        }

        IReadOnlyList<string> columns = ProjectionAttributes.InputColumns;
        int firstAttribute = FixedColumns + positionRatings.Length;
        int[] inputs = new int[columns.Count];
        Dictionary<AttributeType, int> attributes = new(ProjectionAttributes.Types.Count);
        bool hasAttributes = false;
        for (int slot = 0; slot < columns.Count; slot++)
        {
            int value = row.IsDBNull(firstAttribute + slot) ? 0 : row.GetInt32(firstAttribute + slot);
            inputs[slot] = value;
            // A player counts as having attributes when any input column holds a positive value.
            // All zero or null means he is skipped.
            hasAttributes |= value > 0;
            // The first ProjectionAttributes.Types.Count input columns are read as those types, in
            // that order. Any further inputs reach only the inputs array.
            if (slot < ProjectionAttributes.Types.Count)
            {
                attributes[ProjectionAttributes.Types[slot]] = value;
            }
        }

        return new PlayerProjectionInput(
            uniqueId,
            positionSummary,
            age,
            currentAbility,
            potentialAbility,
            potentialAbilityMax,
            professionalism,
            ambition,
            pressure,
            temperament,
            controversy,
            adaptability,
            heightCm,
            reputation,
            injuryProneness,
            versatility,
            rangeDeclared,
            attributes,
            positionRatings,
            inputs,
            hasAttributes);
    }

    /// <summary>
    ///     When on, the pipeline rebuilds the player filter tables once after it has computed the calibrated
    ///     market; off, the pass rebuilds them itself.
    /// </summary>
    public bool PartOfRun { get; init; }

    /// <summary>The build's one-at-a-time right to a stage's work, shared with the calibration this pass feeds (null outside a build).</summary>
    internal WriteTurn? Turn { get; init; }

    /// <summary>
    ///     The calibration this pass feeds, or null when the build assembles no market. When set, the projected
    ///     rows are kept and written calibrated at the end.
    /// </summary>
    internal ProjectionCalibration? Calibration { get; init; }

    /// <summary>The previous build's database, whose projection is carried forward or reused.</summary>
    public string? PreviousDatabasePath { get; init; }

    /// <summary>
    ///     Keeps an earlier projection: a staged one in this database first, otherwise the previous database's.
    ///     Returns the number of rows kept.
    /// </summary>
    public static long KeepPrevious(DbConnection connection, string? previousPath)
    {
        long? adopted = AdoptStaged(connection);
        if (adopted is { } kept)
        {
            return kept;
        }

        return previousPath is null ? 0 : CarryForward(connection, previousPath);
    }

    /// <summary>
    ///     Moves a staged earlier projection back into the projection table, or null when none is staged. The
    ///     staged table is discarded either way.
    /// </summary>
    internal static long? AdoptStaged(DbConnection connection)
    {
        if (!PriorProjection.IsStaged(connection))
        {
            return null;
        }

        try
        {
            const string table = "player_projection";
            Dictionary<string, string> before = new(StringComparer.Ordinal);
            // The staged meta is read before anything moves, because it holds the earlier build's
            // dates.
            if (DuckBuild.TableExists(connection, "__prior_projection_meta"))
            {
                using DbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT Key, Value FROM main.__prior_projection_meta;";
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                    {
                        before[reader.GetString(0)] = reader.GetString(1);
                    }
                }
            }

            string? current = TableDefinition(connection, table);
            string? staged = TableDefinition(connection, "__prior_projection");
            long kept;
            // The two definitions are compared with both table names rewritten to "t". A matching
            // layout over an empty table lets the staged table replace it outright.
            if (current is not null && staged is not null
                && PriorProjection.Renamed(current, "t") == PriorProjection.Renamed(staged, "t")
                && DuckBuild.Count(connection, "SELECT COUNT(*) FROM main." + table + ";") == 0)
            {
                // Same layout and nothing written yet: the staged table simply takes the table's place.
                DuckBuild.Execute(connection, "DROP TABLE main." + table + ";");
                DuckBuild.Execute(connection, $"ALTER TABLE main.__prior_projection RENAME TO {table};");
                kept = DuckBuild.Count(connection, "SELECT COUNT(*) FROM main." + table + ";");
            }
            else
            {
                // Otherwise only the columns both tables share are copied, by name. The names are
                // quoted so none is read as a keyword.
                List<string> shared = ColumnNames(connection, table)
                    .Intersect(ColumnNames(connection, "__prior_projection"))
                    .Select(static column => "\"" + column + "\"")
                    .ToList();
                string list = string.Join(", ", shared);
                // With no shared column, nothing is inserted and the count is 0.
                kept = shared.Count == 0
                    ? 0
                    : DuckBuild.Execute(connection, $"INSERT INTO main.{table} ({list}) " + $"SELECT {list} FROM main.__prior_projection;");
            }

            // Carried meta is written only when a row was kept. With 0, the caller records the
            // projection as unavailable.
            if (kept > 0)
            {
                WriteCarriedMeta(connection, before, kept);
            }

            return kept;
        }
        catch (Exception exception) when (exception is DbException or IOException)
        {
            // A database or IO failure keeps nothing. The finally block still discards the staged
            // tables.
            return 0;
        }
        finally
        {
            PriorProjection.Discard(connection);
        }

        static List<string> ColumnNames(DbConnection connection, string name)
        {
            List<string> names = [];
            using DbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT column_name FROM duckdb_columns() WHERE schema_name = 'main' AND table_name = $table AND " + DuckBuild.OwnCatalogs("database_name") + " ORDER BY column_index;";
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "table";
            parameter.Value = name;
            command.Parameters.Add(parameter);
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }

            return names;
        }
    }

    /// <summary>Records that the table holds an earlier build's projection, with that build's own date.</summary>
    static void WriteCarriedMeta(DbConnection connection, IReadOnlyDictionary<string, string> before, long kept)
    {
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["ProjectedUtc"] = before.GetValueOrDefault("ProjectedUtc", string.Empty),
            [ProjectionAsOfGameDateKey] = before.GetValueOrDefault(ProjectionAsOfGameDateKey, before.GetValueOrDefault("SaveGameDate", string.Empty)),
            [ProjectionCarriedForwardKey] = "true",
            ["ProjectedPlayerCount"] = kept.ToString(),
            ["ProjectionUnavailable"] = "kept from an earlier build: projection is a pass feature computed by the API"
        });
    }

    /// <summary>
    ///     Copies the previous database's projected rows for every player still present with the same date of
    ///     birth, over the columns both tables share. Returns the number of rows copied; 0 on any failure.
    /// </summary>
    public static long CarryForward(DbConnection connection, string previousPath)
    {
        if (!File.Exists(previousPath))
        {
            return 0;
        }

        const string table = "player_projection";
        const string key = "UniqueId";
        try
        {
            // Backslashes become forward slashes and single quotes are doubled so the path stays
            // one SQL string literal. The attachment is read-only, so the previous database is
            // never written.
            DuckBuild.Execute(connection, $"ATTACH '{Path.GetFullPath(previousPath).Replace('\\', '/').Replace("'", "''")}' AS prior_projection (READ_ONLY);");
            try
            {
                HashSet<string> before = Columns(connection, "table_catalog = 'prior_projection'", table);
                if (before.Count == 0)
                {
                    return 0;
                }

                // Columns match ignoring case, because the set was built with OrdinalIgnoreCase.
                List<string> shared = Columns(connection, DuckBuild.OwnCatalogs("table_catalog"), table)
                    .Where(before.Contains)
                    .Select(static column => "\"" + column + "\"")
                    .ToList();
                HashSet<string> players = Columns(connection, "table_catalog = 'prior_projection'", "players");
                // Without a DateOfBirth column in the earlier players table, a returning player
                // cannot be told from a reused UniqueId.
                if (shared.Count == 0 || !players.Contains("DateOfBirth"))
                {
                    return 0;
                }

                string list = string.Join(", ", shared);
                int kept = DuckBuild.Execute(connection,
                    $"INSERT INTO {table} ({list}) SELECT {string.Join(", ", shared.Select(static column => "pp." + column))} " +
                    $"FROM prior_projection.{table} pp " +
                    $"JOIN prior_projection.players was ON was.{key} = pp.{key} " +
                    $"JOIN players now ON now.{key} = pp.{key} " +
                    "WHERE now.DateOfBirth IS NOT DISTINCT FROM was.DateOfBirth;");
                if (kept <= 0)
                {
                    return 0;
                }

                WriteCarriedMeta(connection, ReadMeta(connection, "prior_projection"), kept);
                return kept;
            }
            finally
            {
                // The previous database is detached on every path, including early returns.
                DuckBuild.Execute(connection, "DETACH prior_projection;");
            }
        }
        catch (Exception exception) when (exception is DbException or IOException)
        {
            return 0;
        }

        static HashSet<string> Columns(DbConnection connection, string catalogFilter, string tableName)
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            using DbCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT column_name FROM information_schema.columns WHERE table_schema = 'main' AND table_name = '{tableName}' " + $"AND {catalogFilter};";
            using DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }

            return names;
        }

        static Dictionary<string, string> ReadMeta(DbConnection connection, string catalog)
        {
            Dictionary<string, string> meta = new(StringComparer.Ordinal);
            using DbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Key, Value FROM " + catalog + ".meta;";
            try
            {
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    meta[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                }
            }
            catch (DbException)
            {
            }

            return meta;
        }
    }

    /// <summary>Runs the projection, reporting progress once per written page.</summary>
    public async Task<ProjectionResult> RunAsync(
        string databasePath,
        IProgress<ProjectionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        IReadOnlyList<string> developing = ProjectionAttributes.Developing;
        using DuckDBConnection connection = DuckBuild.Open(databasePath);

        progress?.Report(new ProjectionProgress("Preparing the projection table", 0, 0));
        DuckSchema.CreateProjectionTable(connection, developing);
        long total = DuckBuild.Count(connection, "SELECT COUNT(*) FROM players;");

        if (_projector is null)
        {
            // No engine to project with: projection is a pass feature computed by the API. A build whose
            // predecessor projected carries that table forward instead of going without a view the app is
            // still working from; one with nothing to carry records that the views are unavailable.
            Turn?.Wait(cancellationToken); // the table's rows are written in a turn, even this one's single header
            // This waits for the build's turn first, because even carrying rows forward writes to
            // the table.
            long carried = KeepPrevious(connection, PreviousDatabasePath);
            if (carried == 0)
            {
                DuckBuild.WriteMeta(connection, new Dictionary<string, string>
                {
                    ["ProjectedUtc"] = DateTime.UtcNow.ToString("O"),
                    ["ProjectedPlayerCount"] = "0",
                    ["ProjectionUnavailable"] = "no projection service: projection is a pass feature computed by the API"
                });
            }

            if (Calibration is not null)
            {
                Calibration.Calibrated = 0; // this table's own market publishes nothing
            }

            return new ProjectionResult(databasePath, carried, 0, stopwatch.Elapsed);
        }

        string select = BuildSelect(ProjectionAttributes.InputColumns);
        long projected = 0;
        long skipped = 0;
        long read = 0;
        // long.MinValue makes the first page start at the lowest UniqueId.
        long after = long.MinValue;
        int gameEdition = GameEditionOf(DuckBuild.ReadMeta(connection));

        // Reuse is read once and shared by every page, which also accumulates its counts and any
        // refusal.
        ProjectionReuse reuse = ProjectionReuse.Read(connection, PreviousDatabasePath, developing);

        DuckRowWriter? writer = null;

        // With a calibration to feed, the rows are kept and written at the end in parts, each built in its own
        // attachment and inserted in one transaction, so readers see the whole market or none of it.
        List<ProjectedRow>? kept = Calibration is not null ? [] : null;
        Queue<(Task<ProjectedRow[]> Task, long ReadTo)> inFlight = new();
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int rowsRead = 0;
                List<PlayerProjectionInput> page = new(PageSize);
                using (DuckDBCommand reader = connection.CreateCommand())
                {
                    reader.CommandText = select;
                    reader.Parameters.Add(new DuckDBParameter("after", after));
                    reader.Parameters.Add(new DuckDBParameter("limit", PageSize));
                    using DbDataReader rows = await reader.ExecuteReaderAsync(cancellationToken);
                    while (await rows.ReadAsync(cancellationToken))
                    {
                        PlayerProjectionInput input = ReadInput(rows);
                        // The cursor advances past skipped players too, so a page made up entirely
                        // of players without attributes still moves paging on.
                        after = input.UniqueId;
                        rowsRead++;
                        if (input.HasAttributes)
                        {
                            page.Add(input);
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                }

                // Reading stops only when a page returns no rows at all. A page where every player
                // was skipped still continues.
                if (rowsRead == 0)
                {
                    break;
                }

                read += rowsRead;
                // A page with nothing to project still gets a completed task. It is queued in
                // order, so its ReadTo is reported in sequence.
                inFlight.Enqueue((page.Count > 0
                    ? ProjectAsync(page, developing, gameEdition, reuse, cancellationToken)
                    : Task.FromResult(Array.Empty<ProjectedRow>()), read));
                // This bounds the work in flight at PagesInFlight pages. Dequeuing the oldest
                // first keeps writes in UniqueId order.
                while (inFlight.Count >= PagesInFlight)
                {
                    (Task<ProjectedRow[]> Task, long ReadTo) awaited = inFlight.Dequeue();
                    ProjectedRow[] rowsToWrite = await awaited.Task;
                    if (kept is not null)
                    {
                        kept.AddRange(rowsToWrite);
                    }
                    else
                    {
                        WritePage(connection, rowsToWrite, developing, ref writer, cancellationToken);
                    }

                    projected += rowsToWrite.Length;
                    progress?.Report(new ProjectionProgress("Projecting and scoring players", awaited.ReadTo, total));
                }
            }

            // This drains the pages still queued once reading has ended, again oldest first.
            while (inFlight.Count > 0)
            {
                (Task<ProjectedRow[]> Task, long ReadTo) awaited = inFlight.Dequeue();
                ProjectedRow[] rowsToWrite = await awaited.Task;
                if (kept is not null)
                {
                    kept.AddRange(rowsToWrite);
                }
                else
                {
                    WritePage(connection, rowsToWrite, developing, ref writer, cancellationToken);
                }

                projected += rowsToWrite.Length;
                progress?.Report(new ProjectionProgress("Projecting and scoring players", awaited.ReadTo, total));
            }

            if (kept is not null)
            {
                writer = await WriteCalibratedAsync(databasePath, connection, kept, developing, Calibration!, progress,
                    read, total, cancellationToken);
            }

            writer?.Apply();
        }
        catch
        {
            // Do not leave an orphaned request behind if one page failed while another is still in flight.
            foreach ((Task<ProjectedRow[]> Task, long ReadTo) in inFlight)
            {
                // Reading the exception marks each fault as observed. A queued page that fails
                // after this one does not surface as an unobserved task exception.
                _ = Task.ContinueWith(static task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }

            throw;
        }

        PriorProjection.Discard(connection);
        if (!PartOfRun) // in a run the pipeline rebuilds them once, after the market is computed from these rows
        {
            progress?.Report(new ProjectionProgress("Rebuilding the filter tables", read, total));
            DuckSchema.RebuildFilterTables(connection, step => progress?.Report(new ProjectionProgress("Rebuilding " + step, read, total)));
        }

        Turn?.Wait(cancellationToken); // entering: the games day this projection stands for, and the per-run numbers
        Dictionary<string, string> meta = DuckBuild.ReadMeta(connection);
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["ProjectedUtc"] = DateTime.UtcNow.ToString("O"),
            ["ProjectionAsOfGameDate"] = meta.GetValueOrDefault("SaveGameDate", string.Empty),
            [ProjectionCarriedForwardKey] = "false", // computed in this build, not carried over
            ["ProjectedPlayerCount"] = projected.ToString(),
            ["ProjectionSkippedCount"] = skipped.ToString(),
            ["ProjectionReusedCount"] = reuse.Reused.ToString(),
            ["ProjectionAskedCount"] = reuse.Asked.ToString(),
            ["ProjectionReuseRefused"] = reuse.Refused ?? string.Empty,
            ["ProjectionGameEdition"] = gameEdition.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ProjectionModel"] = ProjectionModel.Id,
            ["ProjectionScoringProfile"] = new PlayerScoreCalculator(_profile, gameEdition).ProfileId,
            ["Layer5"] = "projected attributes at the ability each player's development score lets him reach (at or under his potential), and the position, role and tactic scores they produce, calculated by FM26Tools - not read from FM"
        });
        return new ProjectionResult(databasePath, projected, skipped, stopwatch.Elapsed);
    }

    /// <summary>The game version a database's templates were derived from - 2650 reads as 26. 0 when unknown.</summary>
    public static int GameEditionOf(IReadOnlyDictionary<string, string> meta)
    {
        if (!meta.TryGetValue("GameDatabaseVersion", out string? value) || string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        string digits = new string(value.Trim().TakeWhile(char.IsDigit).ToArray());
        // Only the leading digits count, and there must be exactly four of them with a first two
        // of 26 or more. "2650" gives 26, "2550" gives 0 and "26501" gives 0.
        return digits.Length != 4 || !int.TryParse(digits, out int edition) || edition / 100 < 26
            ? 0
            : edition / 100;
    }

    /// <summary>
    ///     Projects one page of players, reusing the previous build's answers while sampled fresh answers
    ///     reproduce them, and scores each player at his projected endpoint.
    /// </summary>
    async Task<ProjectedRow[]> ProjectAsync(
        List<PlayerProjectionInput> page,
        IReadOnlyList<string> developing,
        int gameEdition,
        ProjectionReuse reuse,
        CancellationToken cancellationToken)
    {
        // Match positions and build inputs for the whole page first.
        string? positionWarning = null;
        Position[] positions = new Position[page.Count];
        int[] targets = new int[page.Count];
        HiddenProjectionInput[] inputs = new HiddenProjectionInput[page.Count];
        long[] keys = new long[page.Count];
        ProjectionReuse.Prior?[] prior = new ProjectionReuse.Prior?[page.Count];
        for (int i = 0; i < page.Count; i++)
        {
            PlayerProjectionInput player = page[i];
            positions[i] = PlayerPositionParser.Parse(player.PositionSummary, out positionWarning);
            // The target is never below current ability. For example, a player at 150 whose
            // potential target is 140 is projected to 150.
            targets[i] = Math.Max(player.CurrentAbility, PotentialTarget.For(player.PotentialAbility, player.PotentialAbilityMax));
            inputs[i] = new HiddenProjectionInput
            {
                CurrentAttributes = player.Attributes,
                Age = player.Age,
                Position = positions[i],
                PotentialAbility = targets[i],
                CurrentAbility = player.CurrentAbility,
                Professionalism = player.Professionalism > 0 ? player.Professionalism : null,
                Ambition = player.Ambition > 0 ? player.Ambition : null,
                Pressure = player.Pressure > 0 ? player.Pressure : null,
                Temperament = player.Temperament > 0 ? player.Temperament : null,
                Controversy = player.Controversy > 0 ? player.Controversy : null,
                Adaptability = player.Adaptability > 0 ? player.Adaptability : null,
                Horizon = ProjectionHorizon.OneSeason,
                HeightCm = player.HeightCm,
                IsGeneratedPlayer = GeneratedPerson.IsGeneratedUid(player.UniqueId),
                GameEdition = gameEdition,
                InjuryProneness = player.InjuryProneness,
                Versatility = player.Versatility,
                CurrentReputation = player.Reputation,
                PotentialAbilityMax = player.PotentialAbilityMax,
                PotentialAbilityIsRange = player.PotentialAbilityIsRange
            };

            // Reuse is looked up by both UniqueId and input key, so a player whose inputs changed
            // gets no earlier answer.
            keys[i] = ProjectionReuse.Key(inputs[i]);
            prior[i] = reuse.For(player.UniqueId, keys[i]);
        }

        // Ask for every player the previous build did not answer, plus a sample of those it did, so the reused
        // answers are checked against fresh ones.
        ProjectionOutcome?[] outcomes = new ProjectionOutcome?[page.Count];
        // Everyone the previous build did not answer is asked, plus every reused player whose
        // input key ProjectionReuse.Sampled picks. The sampled fresh answers are what the reused
        // ones are checked against.
        List<int> needed = Enumerable.Range(0, page.Count).Where(i => prior[i] is null || ProjectionReuse.Sampled(keys[i])).ToList();
        // If the sample picked no reused player, the first reused one is added. As long as the
        // page reuses anything, at least one reused answer is then checked.
        if (!needed.Any(i => prior[i] is not null))
        {
            // No reused answer would be checked: ask again for the first one so the page still has a check.
            int earlier = Array.FindIndex(prior, static p => p is not null);
            if (earlier >= 0)
            {
                needed.Add(earlier);
                needed.Sort(); // keep the request in page order
            }
        }

        // An answer from a mixed or undeclared model cannot be checked against the reused ones.
        string? modelId = await AnswerWithModelAsync(needed);
        if (prior.Any(p => p is not null))
        {
            if (modelId is null)
            {
                reuse.Refuse("the server did not say which model answered");
            }
            else
            {
                // Reused answers are kept only while the fresh answers for the sampled players reproduce them.
                foreach (int i in needed)
                {
                    // Any single disagreement refuses reuse for the whole page. The loop stops
                    // there because one refusal is enough.
                    if (prior[i] is { } p
                        && !PlayerProjectionPass.Agrees(PlayerProjectionPass.Endpoint.From(p, page[i].Inputs), PlayerProjectionPass.Endpoint.From(outcomes[i]!, page[i], targets[i])))
                    {
                        reuse.Refuse($"the earlier answer for {page[i].UniqueId} differs from the server's");
                        break;
                    }
                }
            }

            // A player with no fresh answer was answered only from the previous build. He is asked
            // again when reuse has been refused for this page, or when his stored answer came from
            // a model other than the one that just answered. That second request must report the
            // same model as the first, or the page would mix two models.
            List<int> repeated = Enumerable.Range(0, page.Count).Where(i => outcomes[i] is null && (reuse.Refused is not null || prior[i]!.Model != modelId)).ToList();
            if (repeated.Count > 0 && await AnswerWithModelAsync(repeated) != modelId)
            {
                throw new ProjectionUnavailableException("The server answered one page with two projection models.", null);
            }
        }

        // Outcomes still null at this point were taken from the previous build. The rest were
        // asked in this run.
        int reused = outcomes.Count(static o => o is null);
        reuse.Count(reused, page.Count - reused);

        ProjectedRow[] pageRows = new ProjectedRow[page.Count];
        // Each worker thread gets its own PlayerScoreCalculator, so no calculator is shared
        // between threads. Each iteration writes only its own index of pageRows, so the array
        // needs no lock.
        Parallel.For(0, page.Count,
            new ParallelOptions { CancellationToken = cancellationToken },
            () => new PlayerScoreCalculator(_profile, gameEdition),
            (i, _, calculator) =>
            {
                PlayerProjectionInput player = page[i];
                Endpoint answer = outcomes[i] is { } outcome
                    ? Endpoint.From(outcome, player, targets[i])
                    : Endpoint.From(prior[i]!, player.Inputs);
                PlayerScores scores = new() { UniqueId = player.UniqueId };
                calculator.Compute(answer.Vector, player.PositionRatings, player.PositionSummary,
                    new DevelopmentInputs(), scores);
                // A position type with no scored group is stored under "CM".
                pageRows[i] = new ProjectedRow(player.UniqueId,
                    PositionKeys.GetValueOrDefault(positions[i].GetType().Name, "CM"),
                    player.CurrentAbility,
                    answer.ToAbility,
                    answer.HeightCm,
                    answer.Maxima,
                    scores,
                    player.Inputs,
                    player.Reputation,
                    player.Age,
                    keys[i],
                    modelId!);
                // The calculator is handed back so the same worker reuses it for its next index.
                return calculator;
            },
            static _ => { });
        return pageRows;

        async Task<string?> AnswerWithModelAsync(List<int> which)
        {
            if (which.Count == 0)
            {
                return null;
            }

            IReadOnlyList<ProjectionOutcome> answer = await _projector!.ProjectAsync(
                which.Select(i => inputs[i]).ToArray(),
                null,
                cancellationToken);
            // Answers are matched to requests by position in the list. A short or long reply
            // cannot be lined up, so it fails the page.
            if (answer.Count != which.Count)
            {
                throw new ProjectionUnavailableException(
                    $"Asked to project {which.Count:N0} players and given {answer.Count:N0} answers.", null);
            }

            for (int i = 0; i < which.Count; i++)
            {
                outcomes[which[i]] = answer[i];
            }

            // answer[0] exists here because which is non-empty and the count check above passed.
            string first = answer[0].Model;
            return answer.All(o => o.Model == first) ? first : null;
        }
    }

    /// <summary>
    ///     Whether a reused answer and a fresh one for the same request agree exactly: ability, height, maxima and
    ///     the scoring vector.
    /// </summary>
    static bool Agrees(Endpoint reused, Endpoint fresh)
    {
        return reused.ToAbility == fresh.ToAbility
            && reused.HeightCm == fresh.HeightCm
            && reused.Maxima.AsSpan().SequenceEqual(fresh.Maxima)
            && reused.Vector.AsSpan().SequenceEqual(fresh.Vector);
    }

    /// <summary>
    ///     Writes the kept rows: calibrated in parts when the calibration's models can be built and the table has
    ///     the columns for them, otherwise plainly. Returns the writer still to be applied, or null.
    /// </summary>
    static async Task<DuckRowWriter?> WriteCalibratedAsync(string databasePath, DuckDBConnection connection,
        List<ProjectedRow> rows, IReadOnlyList<string> developing, ProjectionCalibration calibration,
        IProgress<ProjectionProgress>? progress, long read, long total, CancellationToken cancellationToken)
    {
        PopulationCalibrationPass.Models? models;
        try
        {
            // A failure to build the models, other than cancellation, falls back to a plain write.
            models = await calibration.ModelsAsync(() => PopulationCalibrationPass.BuildModelsAsync(connection, cancellationToken));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            models = null;
        }

        bool calibrate = models is not null
            && PopulationCalibrationPass.CanCalibrateProjection(DuckBuild.Columns(connection, "player_projection"));
        progress?.Report(new ProjectionProgress("Writing the projected players", read, total));
        if (calibrate)
        {
            calibration.Calibrated = await WriteInPartsAsync(databasePath, connection, rows, developing, models!, progress, read, total, cancellationToken);
            // The parts applied their own writers, so nothing is left for the caller to apply.
            return null;
        }

        DuckRowWriter? writer = null;
        for (int start = 0; start < rows.Count; start += PageSize)
        {
            WritePage(connection, Page(rows, start, rows.Count), developing, ref writer, cancellationToken);
        }

        // A plain write publishes no calibrated rows.
        calibration.Calibrated = 0;
        return writer;
    }

    /// <summary>
    ///     Calibrates and writes the rows in parallel parts, each into its own table of an in-memory attachment,
    ///     then inserts every part in one transaction. Returns the number of rows calibrated.
    /// </summary>
    static async Task<long> WriteInPartsAsync(string databasePath, DuckDBConnection connection,
        List<ProjectedRow> rows, IReadOnlyList<string> developing, PopulationCalibrationPass.Models models,
        IProgress<ProjectionProgress>? progress, long read, long total, CancellationToken cancellationToken)
    {
        // The number of parts is one per MinimumPart rows, but at least 1 and no more than the
        // processor count capped at MaximumParts. For example, 45,000 rows on 8 processors gives
        // 45,000 / 10,000 = 4 parts, under the cap of 6. 5,000 rows gives 0, which is raised to 1.
        int parts = Math.Clamp(rows.Count / MinimumPart, 1, Math.Clamp(Environment.ProcessorCount, 1, MaximumParts));
        // This is a ceiling division, so the parts cover every row. With 45,000 rows in 4 parts,
        // size is 11,250. When the rows do not divide evenly, the last part is shorter.
        int size = (rows.Count + parts - 1) / parts;
        // A fresh name per write keeps this attachment apart from any other catalog on the
        // connection.
        string catalog = $"__projection_parts_{Guid.NewGuid():N}";
        long calibrated = 0;
        ProjectedMarket market = PopulationCalibrationPass.BuildProjectedMarket(models,
            rows.Select(static row => new ProjectedMarket.Player(row.UniqueId, row.Scores.MatchEngineRaw, row.Reputation, row.Age, row.FromAbility)));
        DuckBuild.Execute(connection, "ATTACH ':memory:' AS " + catalog + ";");
        try
        {
            for (int part = 0; part < parts; part++)
            {
                // LIMIT 0 copies the projection table's columns into the part table without any
                // rows.
                DuckBuild.Execute(connection, $"CREATE TABLE {catalog}.main.part_{part} AS SELECT * FROM player_projection LIMIT 0;");
            }

            // Each part opens its own connection and appender, so the parts calibrate and append
            // concurrently.
            await Task.WhenAll(Enumerable.Range(0, parts).Select(part => Task.Run(() => WritePart(part), cancellationToken)));
            progress?.Report(new ProjectionProgress("Inserting the projected players", read, total));
            // All parts go in under one transaction. A failure rolls back every part, so the table
            // never holds part of the calibrated market.
            DuckBuild.Execute(connection, "BEGIN TRANSACTION;");
            try
            {
                for (int part = 0; part < parts; part++)
                {
                    DuckBuild.Execute(connection, $"INSERT INTO player_projection SELECT * FROM {catalog}.main.part_{part};");
                }

                DuckBuild.Execute(connection, "COMMIT;");
            }
            catch
            {
                DuckBuild.Execute(connection, "ROLLBACK;");
                throw;
            }
        }
        finally
        {
            // Detaching the in-memory catalog drops the part tables, whether or not the insert
            // succeeded.
            DuckBuild.Execute(connection, "DETACH " + catalog + ";");
        }

        return calibrated;

        void WritePart(int part)
        {
            using DuckDBConnection partConnection = DuckBuild.Open(databasePath);
            int end = Math.Min(rows.Count, (part + 1) * size);
            DuckRowWriter? writer = null;
            for (int start = part * size; start < end; start += PageSize)
            {
                ProjectedRow[] pageRows = Page(rows, start, end);
                CalibratedRow?[] calibratedRows = new CalibratedRow?[pageRows.Length];
                for (int i = 0; i < pageRows.Length; i++)
                {
                    calibratedRows[i] = CalibrateProjected(models, market, pageRows[i]);
                }

                // Parts finish concurrently, so the shared count is added atomically. Rows with
                // nothing to calibrate are not counted.
                Interlocked.Add(ref calibrated, calibratedRows.Count(static row => row is not null));
                WritePage(partConnection, pageRows, developing, ref writer, cancellationToken, calibratedRows, (catalog, $"part_{part}"));
            }

            writer?.Apply();
        }
    }

    /// <summary>At most one page of rows from <paramref name="start" />, stopping at <paramref name="end" />.</summary>
    static ProjectedRow[] Page(List<ProjectedRow> rows, int start, int end)
    {
        // The page is cut at end, so the last page of a part can be short. For example, with end
        // at 45,000 and start at 40,000 it holds 5,000 rows.
        ProjectedRow[] page = new ProjectedRow[Math.Min(PageSize, end - start)];
        rows.CopyTo(start, page, 0, page.Length);
        return page;
    }

    /// <summary>A projected row's place in the calibrated market, or null when it has no score to calibrate.</summary>
    static CalibratedRow? CalibrateProjected(PopulationCalibrationPass.Models models, ProjectedMarket market, ProjectedRow row)
    {
        PlayerScores scores = row.Scores;
        // A row with neither a match engine score nor a best position score gets no calibration.
        // WritePage then leaves its calibration columns unset.
        if (scores.MatchEngineAbilityRaw is null && scores.BestPositionScore is null)
        {
            return null;
        }

        int[] vector = new int[CalibrationSlots.Length];
        for (int i = 0; i < vector.Length; i++)
        {
            // A developing attribute takes its projected maximum. Any other attribute keeps the
            // player's current input value.
            vector[i] = CalibrationSlots[i] >= 0 ? row.Maxima[CalibrationSlots[i]] : row.Inputs[ProjectionAttributes.ScoringInputs[i]];
        }

        return PopulationCalibrationPass.CalibrateProjected(models, row.UniqueId, row.ToAbility,
            scores.MatchEngineBestFamiliarPositionKey, scores.MatchEngineRaw, scores.MatchEngineAdjusted, scores.Assignment,
            row.Reputation, row.Age, row.FromAbility, market, vector);
    }

    /// <summary>The scoring vector: each attribute's projected value where one was returned, else its current value.</summary>
    static int[] ScoringVector(IReadOnlyDictionary<AttributeType, int> projected, int[] current)
    {
        int[] vector = ScoringAttributes.CreateVector();
        for (int i = 0; i < vector.Length; i++)
        {
            // A scoring slot whose type is null, or whose type the engine did not return, falls
            // back to the current input.
            vector[i] = ProjectionAttributes.ScoringTypes[i] is { } type && projected.TryGetValue(type, out int value)
                ? value
                : current[ProjectionAttributes.ScoringInputs[i]];
        }

        return vector;
    }

    /// <summary>For each scoring attribute, its slot among the developing attributes, or -1 when it does not develop.</summary>
    static readonly int[] CalibrationSlots = ScoringAttributes.Names
        .Select(name => ProjectionAttributes.Developing
            .Select((developing, index) => (developing, index))
            .FirstOrDefault(pair => string.Equals(pair.developing, name, StringComparison.OrdinalIgnoreCase), (developing: string.Empty, index: -1)).index)
        .ToArray();

    /// <summary>
    ///     Writes one page of projected rows through the appender. The writer is created on first use, which pins
    ///     its column list to the table's layout.
    /// </summary>
    static void WritePage(DuckDBConnection connection, ProjectedRow[] rows,
        IReadOnlyList<string> developing, ref DuckRowWriter? writer, CancellationToken cancellationToken,
        CalibratedRow?[]? calibrated = null, (string Catalog, string Table)? part = null)
    {
        // The order here fixes every Set index below. The fixed columns come first at 0 to 4, then
        // maxima, scores, any calibration columns, and the two key columns last.
        List<string> columns =
        [
            "UniqueId",
            "Position",
            "FromAbility",
            "ToAbility",
            PlayerProjectionColumns.Max("HeightCm")
        ];
        int maximumsAt = columns.Count;
        columns.AddRange(developing.Select(PlayerProjectionColumns.Max));
        string[] scoreColumnNames = PlayerScoreColumns.Projected.Select(static score => score.Item1).ToArray();
        Action<PlayerScores, DuckRowWriter, int>[] scoreWriters = PlayerScoreValues.WritersFor(scoreColumnNames);
        int scoresAt = columns.Count;
        columns.AddRange(scoreColumnNames.Select(PlayerProjectionColumns.Max));
        int calibrationAt = columns.Count;
        // The calibration columns are added only when a calibrated array is passed. This shifts
        // keysAt by their count.
        if (calibrated is not null)
        {
            // Written only on a run that built one: a stale projected composite composed beside this run's
            // zeroes would mix two markets under one set of column names.
            columns.AddRange(PopulationCalibrationPass.ProjectionWrittenColumns);
        }

        IReadOnlyList<Action<CalibratedRow, DuckRowWriter, int>> calibrationWriters = PopulationCalibrationPass.CalibratedWriters;
        int keysAt = columns.Count;
        columns.Add("ProjectionInputKey");
        columns.Add("ProjectionModel");
        bool opened = writer is null;
        // Only the first call creates the writer. Later calls reuse it with the column list pinned
        // then, so every call on one writer must pass the same calibrated and part arguments.
        DuckRowWriter row = writer ??= DuckRowWriter.Insert(connection, "player_projection", columns);
        // The part target is set once, when the writer is opened. A reused writer keeps the target
        // it already has.
        if (opened && part is { } attached)
        {
            row.AppendedTo(attached.Catalog, attached.Table);
        }

        for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            ProjectedRow projected = rows[rowIndex];
            cancellationToken.ThrowIfCancellationRequested();
            row.Set(0, projected.UniqueId);
            row.Set(1, projected.PositionKey);
            row.Set(2, projected.FromAbility);
            row.Set(3, projected.ToAbility);
            row.Set(4, projected.ProjectedHeightCm);
            for (int slot = 0; slot < projected.Maxima.Length; slot++)
            {
                row.Set(maximumsAt + slot, projected.Maxima[slot]);
            }

            for (int scoreSlot = 0; scoreSlot < scoreWriters.Length; scoreSlot++)
            {
                scoreWriters[scoreSlot](projected.Scores, row, scoresAt + scoreSlot);
            }

            // A null entry leaves this row's calibration columns unset.
            CalibratedRow? targetMarket = calibrated?[rowIndex]; // aligned 1:1 with the page
            if (targetMarket is not null)
            {
                for (int slot = 0; slot < calibrationWriters.Count; slot++)
                {
                    calibrationWriters[slot](targetMarket, row, calibrationAt + slot);
                }
            }

            row.Set(keysAt, projected.InputKey);
            row.Set(keysAt + 1, projected.Model);
            row.Execute();
        }
    }

    /// <summary>A table's one <c>CREATE TABLE</c> statement, or null.</summary>
    internal static string? TableDefinition(DbConnection connection, string name) =>
        DuckBuild.Scalar(connection, "SELECT sql FROM duckdb_tables() WHERE schema_name = 'main' AND table_name = $table AND " + DuckBuild.OwnCatalogs("database_name") + ";", ("table", name)) as string;

    /// <summary>An answer's endpoint, whether FMTools just returned it or a previous run already did.</summary>
    private sealed record Endpoint(int ToAbility, int HeightCm, int[] Maxima, int[] Vector)
    {
        public static Endpoint From(ProjectionOutcome result, PlayerProjectionInput input, int target)
        {
            IReadOnlyList<AttributeType> types = ProjectionAttributes.DevelopingTypes;
            int[] maxima = new int[types.Count];
            for (int i = 0; i < types.Count; i++)
            {
                maxima[i] = result.ProjectedAttributes[types[i]];
            }

            return new Endpoint(
                ProjectedAbility.For(input.CurrentAbility, target, result.EstimatedGrowthBudget),
                // The projected height is part of the endpoint like the maxima, so a changed one reaches the write too.
                result.Height?.ExpectedCm ?? input.HeightCm,
                maxima,
                ScoringVector(result.ProjectedAttributes, input.Inputs));
        }

        /// <summary>The endpoint a previous run already answered with.</summary>
        public static Endpoint From(ProjectionReuse.Prior prior, int[] current)
        {
            int[] vector = ScoringAttributes.CreateVector();
            for (int i = 0; i < vector.Length; i++)
            {
                int groupSlot = CalibrationSlots[i];
                // Only development can change an attribute between runs: the rest reach FMTools with the player's
                // current value, so this run's value is that one, not what the previous build handed FMTools back.
                vector[i] = groupSlot >= 0 ? prior.Maxima[groupSlot] : current[ProjectionAttributes.ScoringInputs[i]];
            }

            return new Endpoint(prior.ToAbility, prior.HeightCm, prior.Maxima, vector);
        }
    }

    /// <summary>One player's row as read for projection.</summary>
    private sealed record PlayerProjectionInput(
        long UniqueId,
        string PositionSummary,
        int Age,
        int CurrentAbility,
        int PotentialAbility,
        int PotentialAbilityMax,
        int Professionalism,
        int Ambition,
        int Pressure,
        int Temperament,
        int Controversy,
        int Adaptability,
        int HeightCm,
        int Reputation,
        int InjuryProneness,
        int Versatility,
        bool PotentialAbilityIsRange,
        Dictionary<AttributeType, int> Attributes,
        int[] PositionRatings,
        int[] Inputs,
        bool HasAttributes);

    /// <summary>One player's projected and scored row, ready to be written.</summary>
    private sealed record ProjectedRow(
        long UniqueId,
        string PositionKey,
        int FromAbility,
        int ToAbility,
        int ProjectedHeightCm,
        int[] Maxima,
        PlayerScores Scores,
        int[] Inputs,
        int Reputation,
        int Age,
        long InputKey,
        string Model);
}
