using System.Data.Common;
using DuckDB.NET.Data;
using FMPlayerDb;
using FMPlayerDb.Decode;
using IxreVia.Contracts;
using FMTools.Projection;

namespace FMScoring;

/// <summary>Runs the scoring, projection, calibration, pricing and eligibility passes over
/// an opened career, leaving each one's derived columns on its table.</summary>
public static class DerivedPasses
{
    /// <summary>Run with season ranking on; see the other form for the detail.</summary>
    public static Task<DerivedResults> RunAsync(
        string databasePath,
        IProgress<DerivedProgress>? progress = null,
        CancellationToken cancellationToken = default,
        IBatchAttributeProjector? projector = null,
        string? previousProjection = null) => RunAsync(
            databasePath, true, progress, cancellationToken, false, projector, previousProjection);

    /// <summary>Runs the career's derived passes.</summary>
    /// <param name="databasePath">The DuckDB career to run them over.</param>
    /// <param name="rankSeasons">
    /// Also build the percentile table for the per-season stats.
    /// </param>
    /// <param name="concurrent">
    /// Run the passes at once instead of one after another. Each pass takes its turn to write
    /// in the chain's order, and the season ranking runs alongside them without a turn.
    /// </param>
    /// <param name="projector">
    /// Supplies projected values for the immature years.
    /// </param>
    /// <param name="previousProjection">
    /// A projection table already in the career whose rows the projection may keep.
    /// </param>
    public static async Task<DerivedResults> RunAsync(
        string databasePath,
        bool rankSeasons,
        IProgress<DerivedProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool concurrent = false,
        IBatchAttributeProjector? projector = null,
        string? previousProjection = null)
    {
        // Checked before any connection is opened, so a bad path fails without touching a file.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // The columns the passes write are prepared first. The passes open and close their
        // own connections so a failure cannot leave a half-built transaction attached to the career.
        DuckDBConnection? connection = concurrent ? null : DuckBuild.Open(databasePath);
        try
        {
            await PrepareAsync(databasePath, progress, cancellationToken);
            // In concurrent mode the ranking runs alongside the passes inside RunConcurrentlyAsync
            // instead.
            if (rankSeasons && !concurrent)
                await RankSeasonsAsync(databasePath, progress, cancellationToken);
            // Must come after PrepareAsync and before any pass. Writes deferred by an earlier run
            // are dropped before new ones queue up, and the filter tables dropped here are rebuilt
            // only in WriteAsync.
            await IndexAsync(databasePath, progress, cancellationToken);
            // In concurrent mode the outer connection is null, so this one is held open until the
            // passes and the write have finished. Disposing null is a no-op in order mode.
            using (concurrent ? DuckBuild.Open(databasePath) : null)
            {
                try
                {
                    var results = concurrent
                        ? await RunConcurrentlyAsync(
                            databasePath, rankSeasons, projector, previousProjection, progress, cancellationToken)
                        : await RunInOrderAsync(databasePath, projector, previousProjection, progress, cancellationToken);
                    return await WriteAsync(databasePath, results, progress, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Drop the writes the passes deferred and keep the close from
                    // checkpointing, so the career stays as the pull found it.
                    using DuckDBConnection still = DuckBuild.Open(databasePath);
                    // Runs for a stop during the passes or the write. The passes' own connections
                    // are already closed, so the discard goes through a fresh connection, which
                    // must also skip its checkpoint on close.
                    DeferredWrites.Discard(still);
                    SkipClosingCheckpoint(still);
                    // In order mode this rethrow also reaches the outer catch, which turns off the
                    // checkpoint for the long-held connection as well.
                    throw;
                }
            }
        }
        catch (OperationCanceledException) when (connection is not null)
        {
            // A cut-off pass may leave its work half done; keep the close from folding it
            // into the file.
            SkipClosingCheckpoint(connection);
            throw;
        }
        finally
        {
            connection?.Dispose();
        }
    }

    /// <summary>Stops the close that is about to happen from checkpointing this career.</summary>
    private static void SkipClosingCheckpoint(DbConnection connection) =>
        DuckBuild.Execute(connection, "PRAGMA disable_checkpoint_on_shutdown;");

    /// <summary>
    /// Runs the chain one pass after another.
    /// </summary>
    private static async Task<DerivedResults> RunInOrderAsync(
        string databasePath,
        IBatchAttributeProjector? projector,
        string? previousProjection,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        // In order mode each pass is awaited before the next one starts, so no write turns are
        // needed and every pass gets null.
        string scored = await Ending(
            DerivedStage.Scoring, ScoreAsync(databasePath, null, progress, cancellationToken), progress);
        // Scoring has already finished here, so the shared calibration has nothing to wait on.
        var share = new ProjectionCalibration(Task.CompletedTask);
        string projected = await Ending(
            DerivedStage.Projecting,
            ProjectAsync(databasePath, null, share, projector, previousProjection, progress, cancellationToken),
            progress);
        string calibrated = await Ending(
            DerivedStage.Calibrating,
            CalibrateAsync(databasePath, null, share, progress, cancellationToken),
            progress);
        string price = await Ending(
            DerivedStage.Price, PriceAsync(databasePath, null, progress, cancellationToken), progress);
        string joinLikelihood = await Ending(
            DerivedStage.JoinLikelihood,
            JoinLikelihoodAsync(databasePath, null, progress, cancellationToken),
            progress);
        string eligibility = await Ending(
            DerivedStage.Eligibility,
            EligibilityAsync(databasePath, null, progress, cancellationToken),
            progress);

        return new DerivedResults(scored, projected, calibrated, price, joinLikelihood, eligibility);
    }

    /// <summary>Reports one pass's line once it has ended, and hands the line back.</summary>
    private static async Task<string> Ending(DerivedStage stage, Task<string> pass, IProgress<DerivedProgress>? progress)
    {
        string line = await pass;
        // Marks the stage done at full fraction with empty text, after the pass has returned,
        // whether it succeeded or reported a failure line.
        progress?.Report(new DerivedProgress(stage, "", 1.0, true, false));
        return line;
    }

    /// <summary>
    /// Runs the chain's passes at once; each takes its turn to write in the chain's order.
    /// </summary>
    private static async Task<DerivedResults> RunConcurrentlyAsync(
        string databasePath,
        bool rankSeasons,
        IBatchAttributeProjector? projector,
        string? previousProjection,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The order the passes take their turn to write in.
        var order = new[]
        {
            DerivedStage.Scoring, DerivedStage.Projecting, DerivedStage.Calibrating,
            DerivedStage.Price, DerivedStage.JoinLikelihood, DerivedStage.Eligibility
        };
        // The callback announces a pass waiting for its turn, naming the stage before it in order.
        var turns = WriteTurn.Chain(order.Length,
            index => progress?.Report(new DerivedProgress(
                order[index], $"Waiting to write, after {DisplayOrder(order[index - 1])}", 1.0, false, true)));

        // Rankings write a table nothing else here reads, so they carry no turn.
        Task ranked = rankSeasons ? RankSeasonsAsync(databasePath, progress, cancellationToken) : Task.CompletedTask;

        // Runs one pass, reports its end and hands its turn on, whatever happened.
        async Task<string> Writing(int index, Func<Task<string>> pass)
        {
            try
            {
                // Task.Run starts each pass on the pool, so whatever a pass does before its first
                // await cannot hold up the creation of the passes after it.
                return await Ending(order[index], Task.Run(pass), progress);
            }
            finally
            {
                // Released in finally so a pass that throws or is cancelled still hands its turn
                // on. Without it, every later pass would wait on this turn forever.
                turns[index].Release();
            }
        }

        Task<string> scored = Writing(0, () => ScoreAsync(databasePath, turns[0], progress, cancellationToken));
        // The projection's calibration waits on the scores.
        var share = new ProjectionCalibration(scored);
        Task<string> projected = Writing(1,
            () => ProjectAsync(databasePath, turns[1], share, projector, previousProjection, progress, cancellationToken));
        // Calibration reads the scores, so it waits for scoring to end. If scoring was cancelled,
        // awaiting it rethrows and calibration never starts, but Writing still releases turn 2.
        Task<string> calibrated = Writing(2, async () =>
        {
            await scored;
            return await CalibrateAsync(databasePath, turns[2], share, progress, cancellationToken);
        });
        Task<string> price = Writing(3, () => PriceAsync(databasePath, turns[3], progress, cancellationToken));
        Task<string> joinLikelihood = Writing(4, () => JoinLikelihoodAsync(databasePath, turns[4], progress, cancellationToken));
        Task<string> eligibility =
            Writing(5, () => EligibilityAsync(databasePath, turns[5], progress, cancellationToken));

        // WhenAll lets every pass, and the ranking, finish before any exception comes out. The
        // single awaits below then only read results that are already there.
        await Task.WhenAll(ranked, scored, projected, calibrated, price, joinLikelihood, eligibility);

        string scoredLine = await scored;
        string projectedLine = await projected;
        string calibratedLine = await calibrated;
        string priceLine = await price;
        string joinLine = await joinLikelihood;
        string eligibilityLine = await eligibility;
        return new DerivedResults(scoredLine, projectedLine, calibratedLine,
            priceLine, joinLine, eligibilityLine);
    }

    /// <summary>
    /// Adds the columns and tables the passes write, inside one transaction, and refuses a
    /// database built with an older schema.
    /// </summary>
    private static Task PrepareAsync(
        string databasePath, IProgress<DerivedProgress>? progress, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            progress?.Report(new DerivedProgress(DerivedStage.Columns, "Preparing columns", 0.0));
            using DuckDBConnection connection = DuckBuild.Open(databasePath);
            using DuckDBTransaction transaction = connection.BeginTransaction();
            // Everything here runs inside one transaction. If the schema check throws, the
            // transaction is disposed without a commit, so the columns added above are not kept.
            DuckSchema.EnsureComputedColumns(connection);
            DuckSchema.EnsureEligibilityColumns(connection);
            // Checked after the ensure steps, so only columns they cannot add are reported.
            IReadOnlyList<string> missing = DuckSchema.MissingColumns(connection);
            if (missing.Count > 0)
                throw new InvalidDataException(
                    $"This database was built with an older schema (missing {string.Join(", ", missing.Take(5))}"
                    + $"{(missing.Count > 5 ? ", ..." : "")}). The save needs importing again.");
            DuckSchema.EnsureTable(connection, "player_season_stats");
            DuckSchema.EnsureTable(connection, "player_season_attributes");
            DuckSchema.EnsureTable(connection, "import_log");
            SeasonStatDerivedPass.EnsurePercentileTable(connection);

            DuckSchema.RefreshGrowthColumns(connection);
            DuckSchema.RefreshWeightColumn(connection);

            foreach (string table in CareerSchema.PermitTables)
                DuckSchema.EnsureTable(connection, table);

            transaction.Commit();
            progress?.Report(new DerivedProgress(DerivedStage.Columns, "Preparing columns", 1.0, true));
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the percentile table for the per-season stats when it needs building.
    /// </summary>
    private static Task RankSeasonsAsync(
        string databasePath, IProgress<DerivedProgress>? progress, CancellationToken cancellationToken)
    {
        // A ranking failure is reported, not thrown, so the rest of the chain still runs.
        return Task.Run(() =>
        {
            try
            {
                using DuckDBConnection connection = DuckBuild.Open(databasePath);
                // A table that does not need rebuilding returns quietly, with no progress reported
                // for this stage.
                if (!SeasonStatDerivedPass.NeedsRun(connection)) return;
                progress?.Report(new DerivedProgress(DerivedStage.SeasonStats, "Ranking season statistics", 0.0));
                new SeasonStatDerivedPass().Apply(connection, true, cancellationToken);
                progress?.Report(new DerivedProgress(DerivedStage.SeasonStats, "Ranking season statistics", 1.0, true));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                progress?.Report(new DerivedProgress(
                    DerivedStage.SeasonStats, $"Season ranking failed ({e.Message})", 1.0, true));
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Clears any deferred writes left from an earlier run and drops the filter tables, which
    /// are rebuilt once the passes have written.
    /// </summary>
    private static Task IndexAsync(
        string databasePath, IProgress<DerivedProgress>? progress, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Task.Run's token only prevents a start that has not happened yet. This check also
            // catches a stop that arrives between queueing the work and running it.
            cancellationToken.ThrowIfCancellationRequested();
            using (DuckDBConnection connection = DuckBuild.Open(databasePath))
            {
                DeferredWrites.Discard(connection);
                DuckSchema.DropFilterTables(connection);
            }
            progress?.Report(new DerivedProgress(DerivedStage.Indexing, "", 1.0, true));
        }, cancellationToken);
    }

    /// <summary>
    /// Applies the passes' deferred writes, keeps this season's scores, rebuilds the filter
    /// tables and saves the file.
    /// </summary>
    private static Task<DerivedResults> WriteAsync(
        string databasePath,
        DerivedResults results,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DerivedProgress(DerivedStage.Writing, "Writing the results", 0.0));
            using DuckDBConnection connection = DuckBuild.Open(databasePath);
            // A stop interrupts the running statement.
            try
            {
                // The registration is disposed as soon as Apply returns, so a later stop cannot
                // interrupt a statement that is not part of this step.
                CancellationTokenRegistration interrupt = Interrupting(connection, cancellationToken);
                try { DeferredWrites.Apply(connection); }
                finally { interrupt.Dispose(); }
            }
            catch (DuckDBException) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any other failure drops the deferred writes, so nothing half applied is left
                // queued for the next save.
                DeferredWrites.Discard(connection);
                throw new InvalidOperationException(
                    $"The scores could not be written into the career ({e.Message}). "
                    + "The career keeps its last update. If the disk is nearly full, free some space and save again.",
                    e);
            }
            // These checks between steps stop the run before the next step starts. Once Apply has
            // succeeded, a stop is still handled as a stop by the caller.
            cancellationToken.ThrowIfCancellationRequested();

            // The fractions 0.6, 0.7 and 0.9 split the write stage into applying, keeping scores,
            // rebuilding filters and saving.
            progress?.Report(new DerivedProgress(DerivedStage.Writing, "Keeping this season's scores", 0.6));
            try
            {
                CancellationTokenRegistration seasonInterrupt = Interrupting(connection, cancellationToken);
                try { SnapshotScores.Fill(connection); }
                finally { seasonInterrupt.Dispose(); }
            }
            catch (DuckDBException) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            // Not every file carries what the scores are copied from; scores are optional,
            // the filters are not.
            catch (DuckDBException) { }

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DerivedProgress(DerivedStage.Writing, "Rebuilding the filter tables", 0.7));
            // The rebuild has no interrupt registered, so a stop is only noticed once it has
            // finished.
            DuckSchema.RebuildFilterTables(connection);
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report(new DerivedProgress(DerivedStage.Writing, "Saving the file", 0.9));
            // Saving comes last, so the file holds the applied writes, the kept scores and the
            // rebuilt filters together.
            DuckBuild.CheckpointPublished(connection);
            progress?.Report(new DerivedProgress(DerivedStage.Writing, "Saving the file", 1.0, true));

            return results;
        }, cancellationToken);
    }

    /// <summary>
    /// Turns the token into an interrupt of the connection's running statement, for the
    /// duration of the returned registration.
    /// </summary>
    private static CancellationTokenRegistration Interrupting(
        DuckDBConnection connection, CancellationToken cancellationToken) =>
        cancellationToken.Register(static state =>
        {
            using DuckDBCommand command = ((DuckDBConnection)state!).CreateCommand();
            // The connection is passed in as state, so the lambda stays static and captures
            // nothing. The command exists only to reach the connection's running statement.
            command.Cancel();
        }, connection);

    /// <summary>
    /// Scores the career's players.
    /// </summary>
    private static async Task<string> ScoreAsync(
        string databasePath, WriteTurn? turn, IProgress<DerivedProgress>? progress, CancellationToken cancellationToken)
    {
        try
        {
            var result = await new PlayerScoringPass { PartOfRun = true, Turn = turn }.RunAsync(
                databasePath,
                new Inline<ScoringProgress>(p => progress?.Report(new DerivedProgress(
                    DerivedStage.Scoring, p.Total > 0 ? $"{p.Stage} ({p.Done:N0}/{p.Total:N0})" : p.Stage,
                    ScoreFraction(p)))),
                cancellationToken);
            // Each pass turns its own failure into a line, so one failing pass does not stop the
            // others. Cancellation is left out so a stop still ends the run.
            return $"scored {result.PlayersScored:N0} ({result.ProfileId})";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return $"scoring failed ({e.Message}) - score columns are blank";
        }
    }

    private static async Task<string> ProjectAsync(
        string databasePath,
        WriteTurn? turn,
        ProjectionCalibration share,
        IBatchAttributeProjector? projector,
        string? previousProjection,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await new PlayerProjectionPass(projector)
            {
                PartOfRun = true,
                Turn = turn,
                Calibration = share,
                PreviousDatabasePath = previousProjection
            }.RunAsync(
                databasePath,
                new Inline<ProjectionProgress>(p => progress?.Report(new DerivedProgress(
                    DerivedStage.Projecting, p.Total > 0 ? $"{p.Stage} ({p.Done:N0}/{p.Total:N0})" : p.Stage,
                    ProjectFraction(p)))),
                cancellationToken);
            // With no projector, the pass only carries over earlier rows. A count above zero
            // therefore means rows were kept, not newly projected.
            return projector is null
                ? result.PlayersProjected > 0
                    ? $"kept the last projection for {result.PlayersProjected:N0}"
                    : "no projection"
                : $"projected {result.PlayersProjected:N0}";
        }
        // The chain keeps going; the line says whether an earlier projection was kept.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            using DuckDBConnection connection = DuckBuild.Open(databasePath);
            // The pass failed, so the earlier projection's rows are copied over on a fresh
            // connection. The count decides which line is reported.
            long kept = PlayerProjectionPass.KeepPrevious(connection, previousProjection);
            return kept > 0
                ? $"projection failed ({e.Message}) - kept the last projection for {kept:N0}"
                : $"projection failed ({e.Message}) - the projection table is empty";
        }
    }

    private static async Task<string> CalibrateAsync(
        string databasePath,
        WriteTurn? turn,
        ProjectionCalibration share,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await new PopulationCalibrationPass { PartOfRun = true, Turn = turn, Projection = share }.RunAsync(
                databasePath,
                new Inline<PercentileProgress>(p => progress?.Report(new DerivedProgress(
                    DerivedStage.Calibrating, p.Total > 0 ? $"{p.Stage} ({p.Done:N0}/{p.Total:N0})" : p.Stage,
                    CalibrateFraction(p)))),
                cancellationToken);
            return $"calibrated {result.PlayersCalibrated:N0}"
                + (result.ProjectionsCalibrated > 0
                    ? $" and {result.ProjectionsCalibrated:N0} projected"
                    : "");
        }
        // A calibration failure must not strip pricing or eligibility.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return $"calibration failed ({e.Message}) - efficiency and percentile columns are blank";
        }
    }

    private static async Task<string> PriceAsync(
        string databasePath,
        WriteTurn? turn,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await new LikelyPricePass { PartOfRun = true, Turn = turn }.RunAsync(
                databasePath,
                new Inline<LikelyPriceProgress>(p => progress?.Report(new DerivedProgress(
                    DerivedStage.Price,
                    p.Total > 0 ? $"{p.Stage} ({p.Done:N0}/{p.Total:N0})" : p.Stage,
                    p.Total > 0 ? Math.Clamp(p.Done / (double)p.Total, 0, 1) : 0))),
                cancellationToken);
            return
                $"priced {result.FromSave + result.Estimated:N0} "
                + $"({result.FromSave:N0} from the save, {result.Estimated:N0} estimated, {result.Unknown:N0} unknown)";
        }
        // A pricing failure must not leave the price columns silently blank - say so.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return $"pricing failed ({e.Message}) - the price columns are blank";
        }
    }

    private static async Task<string> JoinLikelihoodAsync(
        string databasePath,
        WriteTurn? turn,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The three steps run one after another and share this stage's single turn. Writing
        // releases that turn only after all three have ended.
        string likelihood = await LikelihoodToJoinAsync(databasePath, turn, progress, cancellationToken);
        string squadFit = await SquadFitAsync(databasePath, turn, progress, cancellationToken);
        string staffInterest = await StaffInterestAsync(databasePath, turn, progress, cancellationToken);
        return $"{likelihood}; {squadFit}; {staffInterest}";
    }

    private static async Task<string> StaffInterestAsync(
        string databasePath,
        WriteTurn? turn,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // This pass reports no progress of its own, so the stage is marked full here just
            // before it runs.
            progress?.Report(new DerivedProgress(DerivedStage.JoinLikelihood, "Scoring staff interest", 1.0));
            var result = await new StaffInterestPass { Turn = turn }.RunAsync(databasePath, cancellationToken);
            return result.Skipped is { } skipped
                ? $"staff interest skipped - {skipped}"
                : $"staff interest for {result.Staff:N0} staff against {result.ClubName} "
                  + $"({result.Interested:N0} interested, judge {result.JudgeName ?? "none"}, bar {result.Bar:N0})";
        }
        // A failure here leaves the staff interest column empty, so the chain continues.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return $"staff interest failed ({e.Message}) - that filter is unavailable";
        }
    }

    private static async Task<string> LikelihoodToJoinAsync(
        string databasePath,
        WriteTurn? turn,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await new JoinLikelihoodPass { PartOfRun = true, Turn = turn }.RunAsync(
                databasePath,
                new Inline<JoinLikelihoodProgress>(p => progress?.Report(new DerivedProgress(
                    DerivedStage.JoinLikelihood,
                    p.Total > 0 ? $"{p.Stage} ({p.Done:N0}/{p.Total:N0})" : p.Stage,
                    p.Total > 0 ? Math.Clamp(p.Done / (double)p.Total, 0, 1) : 0))),
                cancellationToken);
            return result.Skipped is { } skipped
                ? $"likelihood to join skipped - {skipped}"
                : $"scored likelihood to join for {result.Scored:N0} against {result.ClubName} "
                  + $"({result.Gated:N0} ruled out, {result.Unknown:N0} unknown)";
        }
        // A failure here leaves likelihood_to_join_score empty, so the chain continues.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return $"likelihood to join failed ({e.Message}) - that column is blank";
        }
    }

    private static async Task<string> SquadFitAsync(
        string databasePath,
        WriteTurn? turn,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // Like staff interest, squad fit reports no progress of its own, so the stage is
            // marked full up front.
            progress?.Report(new DerivedProgress(DerivedStage.JoinLikelihood, "Scoring squad fit", 1.0));
            var result = await new SquadFitPass { PartOfRun = true, Turn = turn }.RunAsync(databasePath, cancellationToken);
            return result.Skipped is { } skipped
                ? $"squad fit skipped - {skipped}"
                : $"squad fit for {result.Scored:N0} against {result.ClubName}'s groups ({result.Groups})";
        }
        // A failure here leaves squad_fit_score empty, so the chain continues.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return $"squad fit failed ({e.Message}) - that column is blank";
        }
    }

    private static async Task<string> EligibilityAsync(
        string databasePath,
        WriteTurn? turn,
        IProgress<DerivedProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await new EligibilityPass { PartOfRun = true, Turn = turn }.RunAsync(
                databasePath,
                new Inline<EligibilityProgress>(p => progress?.Report(new DerivedProgress(
                    DerivedStage.Eligibility,
                    p.Total > 0 ? $"{p.Stage} ({p.Done:N0}/{p.Total:N0})" : p.Stage,
                    p.Total > 0 ? Math.Clamp(p.Done / (double)p.Total, 0, 1) : 0))),
                cancellationToken);
            // ReleaseFeatures.WorkPermits decides whether the result is described as permit
            // eligibility or as squad registration.
            return result.Skipped is { } skipped
                ? $"eligibility skipped - {skipped}"
                : ReleaseFeatures.WorkPermits
                    ? $"eligibility for {result.Players:N0} against {result.NationName ?? "an unresolved nation"} "
                      + $"({result.Exempt:N0} exempt, {result.Unknown:N0} unknown)"
                    : $"squad registration for {result.Players:N0} against {result.CompetitionName ?? "an unresolved competition"}";
        }
        // The failure is named for what the pass was building.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return ReleaseFeatures.WorkPermits
                ? $"eligibility failed ({e.Message}) - the permit and registration columns are blank"
                : $"squad registration failed ({e.Message}) - the registration columns are blank";
        }
    }

    /// <summary>The stage's name as it appears in a line another pass's own progress shares.</summary>
    private static string DisplayOrder(DerivedStage stage) => stage switch
    {
        DerivedStage.Scoring => "scoring",
        DerivedStage.Projecting => "projection",
        DerivedStage.Calibrating => "calibration",
        DerivedStage.Price => "pricing",
        DerivedStage.JoinLikelihood => "likelihood to join",
        _ => stage.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// The stage names are matched exactly against the pass's own text. A renamed stage falls back
    /// to 0.02. During scoring the range is 0.05 to 0.70, so 500 of 1,000 done gives 0.05 + 0.65 ×
    /// 0.5 = 0.375. Rebuilding reports 0.85.
    /// </summary>
    private static double ScoreFraction(ScoringProgress p)
    {
        if (p.Stage == "Scoring players" && p.Total > 0)
            return 0.05 + 0.65 * Math.Clamp(p.Done / (double)p.Total, 0, 1);
        return p.Stage.StartsWith("Rebuilding", StringComparison.Ordinal) ? 0.85 : 0.02;
    }

    private static double ProjectFraction(ProjectionProgress p)
    {
        // Uses the same scale as scoring, 0.05 to 0.70, while projecting. Writing reports 0.75,
        // inserting 0.80 and rebuilding 0.85. Any other stage, or a zero total, gives 0.02.
        if (p.Stage == "Projecting and scoring players" && p.Total > 0)
            return 0.05 + 0.65 * Math.Clamp(p.Done / (double)p.Total, 0, 1);
        if (p.Stage == "Writing the projected players") return 0.75;
        if (p.Stage == "Inserting the projected players") return 0.80;
        return p.Stage.StartsWith("Rebuilding", StringComparison.Ordinal) ? 0.85 : 0.02;
    }

    private static double CalibrateFraction(PercentileProgress p)
    {
        // Three bands: populations 0 to 0.15, players 0.15 to 0.55, and projected players 0.55 to
        // 0.95. For example, 250 of 1,000 players calibrated gives 0.15 + 0.40 × 0.25 = 0.25.
        if (p.Stage == "Building the comparison populations" && p.Total > 0)
            return 0.15 * Math.Clamp(p.Done / (double)p.Total, 0, 1);
        if (p.Stage == "Calibrating players" && p.Total > 0)
            return 0.15 + 0.40 * Math.Clamp(p.Done / (double)p.Total, 0, 1);
        if (p.Stage == "Calibrating projected players" && p.Total > 0)
            return 0.55 + 0.40 * Math.Clamp(p.Done / (double)p.Total, 0, 1);
        return 0.02;
    }

    /// <summary>
    /// Calls the handler directly on the reporting thread. Unlike Progress&lt;T&gt;, it posts
    /// nothing to a captured context, so each pass's reports reach the outer progress at once.
    /// </summary>
    private sealed class Inline<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public Inline(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }
}
