/*
 * Recalculates player scores over a DuckDB player database and writes them back into the players
 * table. RunAsync reads players in pages ordered by UniqueId, with each page starting after the
 * last id already read. Score rates a page in parallel, and WritePage stores the page through one
 * row writer that is created on the first page and reused after it. Once no rows remain, the pass
 * finishes its writes, rebuilds the filter tables when it runs standalone, and records metadata
 * about the run. The game edition is read once in RunAsync and stored in a field, so it must be
 * set before any page is scored, because every worker calculator is built from it.
 */
using System.Data.Common;
using System.Diagnostics;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using FMPlayerDb;
using FMTools.Development;
using FMTools.Suitability;

namespace FMScoring;

/// <summary>
/// Runs FM26Tools' scoring model over the enriched player database and writes the results back
/// into it — one column per position role a player can play, and their fit for every registered
/// tactic, in and out of possession.
/// </summary>
public sealed class PlayerScoringPass
{
    /// <summary>
    /// Number of rows read by one query and scored in one parallel batch, which limits how many
    /// inputs are held at once.
    /// </summary>
    private const int PageSize = 20000;
    /// <summary>
    /// May be null, because the constructor accepts null; it is passed unchanged to every
    /// calculator the pass creates.
    /// </summary>
    private readonly SuitabilityScoringProfile _profile;

    /// <summary>The game edition read from the database's metadata, shared by every calculator.</summary>
    private int _gameEdition;

    /// <summary>
    /// <c>true</c> when this pass runs as part of a full update. The filter tables are then left to
    /// the run; a standalone pass drops them first and rebuilds them at the end.
    /// </summary>
    public bool PartOfRun { get; init; }

    /// <summary>
    /// The caller's turn in a full update, handed on to the final write.
    /// </summary>
    internal WriteTurn? Turn { get; init; }

    public PlayerScoringPass(SuitabilityScoringProfile? profile = null) =>
        _profile = profile;

    /// <summary>
    /// The steps run in this order: check the file, read the edition, ensure the score columns,
    /// page through and score the players, finish the writes, rebuild the filter tables when
    /// standalone, then write metadata.
    /// </summary>
    public async Task<ScoringResult> RunAsync(
        string databasePath,
        IProgress<ScoringProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);
        }

        var stopwatch = Stopwatch.StartNew();
        using var connection = DuckBuild.Open(databasePath);

        // This must come before the first call to Score, because the worker calculators read the
        // field. This calculator is used only for ProfileId.
        _gameEdition = PlayerProjectionPass.GameEditionOf(DuckBuild.ReadMeta(connection));
        var calculator = new PlayerScoreCalculator(_profile, _gameEdition);
        progress?.Report(new ScoringProgress("Preparing the score columns", 0, 0));
        // The columns must exist before the row writer is built, because the update names every
        // score column.
        DuckSchema.EnsureScoreColumns(connection);
        // A standalone pass drops the filter tables here and rebuilds them at the end.
        if (!PartOfRun)
        {
            DuckSchema.DropFilterTables(connection);
        }

        // Used only as the denominator in progress reports.
        var total = DuckBuild.Count(connection, "SELECT COUNT(*) FROM players;");
        var select = BuildSelect();

        long scored = 0;
        // Starting at long.MinValue makes the first page's "UniqueId > $after" match every id.
        var last = long.MinValue;
        // One buffer is refilled for each row before it is handed to
        // DevelopmentScoreCalculator.Read.
        var development = new int[DevelopmentScoreCalculator.Columns.Count];

        // The row-rewriting update, opened on the first page once the column list is known and
        // reused for every page after it.
        DuckRowWriter? writer = null;
        // The loop runs until a query returns no rows. If the table is empty, it ends at once with
        // scored at 0.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var inputs = new List<ScoringInput>(PageSize);
            using (var read = connection.CreateCommand())
            {
                read.CommandText = select;
                read.Parameters.Add(new DuckDBParameter("after", last));
                read.Parameters.Add(new DuckDBParameter("limit", PageSize));
                using var reader = await read.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var uniqueId = reader.GetInt64(0);
                    var summary = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    var positions = new int[RolePlaybook.PositionColumns.Length];
                    var attributes = ScoringAttributes.CreateVector();
                    // Column positions must follow BuildSelect's order: 0 is the id, 1 the
                    // summary, then positions, attributes and development. For example, with 14
                    // position columns the first attribute is read from column 16.
                    var column = 2;
                    for (var i = 0; i < positions.Length; i++)
                    {
                        // A NULL value is read as 0 here and in the two loops below.
                        positions[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
                        column++;
                    }

                    for (var i = 0; i < attributes.Length; i++)
                    {
                        attributes[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
                        column++;
                    }

                    for (var i = 0; i < development.Length; i++)
                    {
                        development[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
                        column++;
                    }

                    inputs.Add(new ScoringInput(uniqueId, summary, positions, attributes,
                        DevelopmentScoreCalculator.Read(development)));
                    // Rows arrive in ascending id order, so after the page this holds its largest
                    // id, and the next query starts just past it.
                    last = uniqueId;
                }
            }

            if (inputs.Count == 0)
            {
                break;
            }

            var scoredPage = Score(inputs, cancellationToken);
            // The writer is passed by ref, so the first page's call creates it and later pages
            // reuse it.
            WritePage(connection, scoredPage, ref writer, cancellationToken, PartOfRun);
            scored += scoredPage.Count;
            progress?.Report(new ScoringProgress("Scoring players", scored, total));
        }

        // Runs even when no page was read, in which case the writer is still null.
        PassWrites.Finish(connection, writer, PartOfRun, null, Turn, cancellationToken);

        if (!PartOfRun)
        {
            progress?.Report(new ScoringProgress("Rebuilding the filter table", scored, total));
            DuckSchema.RebuildFilterTables(connection, step =>
                progress?.Report(new ScoringProgress($"Rebuilding {step}", scored, total)));
        }

        // ScoringWarnings holds "none" when there are no warnings; otherwise the warnings are
        // joined with " | ".
        DuckBuild.WriteMeta(connection, new Dictionary<string, string>
        {
            ["ScoredUtc"] = DateTime.UtcNow.ToString("O"),
            ["ScoringProfile"] = calculator.ProfileId,
            ["ScoredPlayerCount"] = scored.ToString(),
            ["ScoringWarnings"] = Warnings.Count == 0 ? "none" : string.Join(" | ", Warnings),
            ["MatchEngineModel"] = MatchEnginePlaybook.IdentityFor(_gameEdition).Id,
            ["Layer4"] = "position role suitability, tactic fit, development score and match-engine ability "
                + "(a model fitted on FM26), calculated by FM26Tools - not read from FM"
        });

        // The elapsed time covers the whole run, including the filter table rebuild and the
        // metadata write.
        return new ScoringResult(databasePath, scored, calculator.ProfileId, Warnings, stopwatch.Elapsed);
    }

    private sealed record ScoringInput(long UniqueId, string PositionSummary, int[] Positions,
        int[] Attributes, DevelopmentInputs Development);

    /// <summary>
    /// Every row of a page is scored in parallel. Each worker keeps one calculator of its own, and
    /// each row writes only its own slot of the result array, so the page keeps its input order.
    /// </summary>
    private List<PlayerScores> Score(List<ScoringInput> inputs, CancellationToken cancellationToken)
    {
        // The array is sized in advance so each index is written only by the iteration that owns
        // it, with no locking.
        var scored = new PlayerScores[inputs.Count];
        Parallel.For(
            0,
            inputs.Count,
            new ParallelOptions { CancellationToken = cancellationToken },
            () => new PlayerScoreCalculator(_profile, _gameEdition),
            (i, _, calculator) =>
            {
                var row = inputs[i];
                var result = new PlayerScores { UniqueId = row.UniqueId };
                calculator.Compute(row.Attributes, row.Positions, row.PositionSummary, row.Development, result);
                scored[i] = result;
                return calculator;
            },
            _ => { });
        return scored.ToList();
    }

    private static string BuildSelect()
    {
        var columns = new List<string> { "UniqueId", "PositionSummary" };
        columns.AddRange(RolePlaybook.PositionColumns);
        columns.AddRange(ScoringAttributes.Names);
        columns.AddRange(DevelopmentScoreCalculator.Columns);
        // $after and $limit are bound in RunAsync. LIMIT caps each page at PageSize rows.
        return $"SELECT {string.Join(", ", columns)} FROM players WHERE UniqueId > $after ORDER BY UniqueId LIMIT $limit;";
    }

    /// <summary>
    /// Writes one page back through the shared row writer, which is opened on the first page.
    /// Each row is executed as soon as its values are set.
    /// </summary>
    private static void WritePage(DuckDBConnection connection, List<PlayerScores> page,
        ref DuckRowWriter? writer, CancellationToken cancellationToken, bool partOfRun = false)
    {
        // The column list and its slots are rebuilt on every call in the same order. On later
        // pages only the slots are used, and they must still match the columns the writer was
        // created with.
        var groups = RolePlaybook.Groups;
        var tactics = TacticScoreCatalog.All;

        var columns = new List<string>();
        var roleSlots = new int[groups.Count][];
        var roleGroupSlots = new int[groups.Count][][];
        for (var g = 0; g < groups.Count; g++)
        {
            var key = groups[g].Key;
            // Five slots per group, in this order: overall, in possession, out of possession, best
            // role in possession, best role out of possession. The row arrays read below use the
            // same group index g.
            roleSlots[g] =
            [
                Slot(columns, PlayerScoreColumns.Score(key)),
                Slot(columns, PlayerScoreColumns.ScoreInPossession(key)),
                Slot(columns, PlayerScoreColumns.ScoreOutOfPossession(key)),
                Slot(columns, PlayerScoreColumns.BestRoleInPossession(key)),
                Slot(columns, PlayerScoreColumns.BestRoleOutOfPossession(key))
            ];
            // One slot per role column, first for the in-possession roles and then for the
            // out-of-possession roles, matching RolesInPossession and RolesOutOfPossession.
            roleGroupSlots[g] =
            [
                groups[g].InPossession.Select(role => Slot(columns, role.Column)).ToArray(),
                groups[g].OutOfPossession.Select(role => Slot(columns, role.Column)).ToArray()
            ];
        }

        var bestPositionSlot = Slot(columns, "BestPosition");
        var bestPositionKeySlot = Slot(columns, "BestPositionKey");
        var bestPositionScoreSlot = Slot(columns, "BestPositionScore");
        var developmentScoreSlot = Slot(columns, "DevelopmentScore");

        var tacticSlots = new int[tactics.Count][];
        for (var t = 0; t < tactics.Count; t++)
        {
            tacticSlots[t] =
            [
                Slot(columns, tactics[t].OverallColumn),
                Slot(columns, tactics[t].InPossessionColumn),
                Slot(columns, tactics[t].OutOfPossessionColumn)
            ];
        }

        // These metrics sit in a contiguous run starting at engineStart, and writer i fills slot
        // engineStart + i. For example, if 120 columns come before them, metric 0 goes to slot
        // 120.
        var engineMetrics = MatchEngineScoreColumns.PerPlayer.Select(column => column.Name).ToArray();
        var engineWriters = PlayerScoreValues.WritersFor(engineMetrics);
        var engineStart = columns.Count;
        columns.AddRange(engineMetrics);

        // The FM role ratings plus two extra columns, laid out the same contiguous way as the
        // engine metrics.
        var roleRatingMetrics = PlayerScoreColumns.FmRoleRatings.Select(column => column.Name)
            .Append("TacticalAbility")
            .Append("Reliability")
            .ToArray();
        var roleRatingWriters = PlayerScoreValues.WritersFor(roleRatingMetrics);
        var roleRatingStart = columns.Count;
        columns.AddRange(roleRatingMetrics);

        // ??= builds the writer only when the ref is still null, which happens only on the first
        // page.
        var staged = writer ??=
            PassWrites.Staged(DuckRowWriter.Update(connection, "players", "UniqueId", columns), partOfRun);
        foreach (var row in page)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The key is set first, then every slot, and then Execute runs the update for this row
            // alone.
            staged.SetKey(row.UniqueId);
            for (var g = 0; g < groups.Count; g++)
            {
                staged.Set(roleSlots[g][0], row.Assignment[g]);
                staged.Set(roleSlots[g][1], row.InPossession[g]);
                staged.Set(roleSlots[g][2], row.OutOfPossession[g]);
                staged.Set(roleSlots[g][3], row.BestRoleInPossession[g]);
                staged.Set(roleSlots[g][4], row.BestRoleOutOfPossession[g]);
                for (var r = 0; r < roleGroupSlots[g][0].Length; r++)
                {
                    staged.Set(roleGroupSlots[g][0][r], row.RolesInPossession[g][r]);
                }

                for (var r = 0; r < roleGroupSlots[g][1].Length; r++)
                {
                    staged.Set(roleGroupSlots[g][1][r], row.RolesOutOfPossession[g][r]);
                }
            }

            staged.Set(bestPositionSlot, row.BestPosition);
            staged.Set(bestPositionKeySlot, row.BestPositionKey);
            staged.Set(bestPositionScoreSlot, row.BestPositionScore);
            staged.Set(developmentScoreSlot, row.Development);

            for (var t = 0; t < tactics.Count; t++)
            {
                // A null tactic score writes null to all three of that tactic's columns.
                var score = row.Tactics[t];
                staged.Set(tacticSlots[t][0], score?.Overall);
                staged.Set(tacticSlots[t][1], score?.InPossession);
                staged.Set(tacticSlots[t][2], score?.OutOfPossession);
            }

            for (var i = 0; i < engineMetrics.Length; i++)
            {
                engineWriters[i](row, staged, engineStart + i);
            }

            for (var i = 0; i < roleRatingMetrics.Length; i++)
            {
                roleRatingWriters[i](row, staged, roleRatingStart + i);
            }

            staged.Execute();
        }
    }

    /// <summary>
    /// Appends the column name and returns its index. A name added twice would get two separate
    /// slots.
    /// </summary>
    private static int Slot(List<string> columns, string column)
    {
        columns.Add(column);
        return columns.Count - 1;
    }

    /// <summary>
    /// Built once for the type and shared by the metadata write and the result.
    /// </summary>
    private static IReadOnlyList<string> Warnings { get; } =
        RolePlaybook.Warnings.Concat(MatchEnginePlaybook.Warnings).ToArray();
}

/// <summary>Progress of one percentile step.</summary>
/// <param name="Stage">What this step is.</param>
/// <param name="Done">Players handled so far.</param>
/// <param name="Total">How many players there are in all — 0 until the count is known.</param>
public sealed record PercentileProgress(string Stage, long Done, long Total);
