using IxreVia.Contracts.Import;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// Builds a complete career database from the game's base database and one save: it imports the
/// base, applies the save, trims to the players in the save's loaded leagues, runs the finish step
/// (indexing by default), logs the import and moves the result into its slot.
/// </summary>
public sealed class CareerDatabaseBuilder
{
    /// <summary>
    /// How many indexes <see cref="PlayerDbSchema.CreateIndexes"/> builds, and the number of
    /// updates it reports - one for each. The loop checks the count as it goes, so if the two
    /// drift apart the bar saturates instead of overrunning.
    /// </summary>
    private const double ExpectedIndexes = 29;

    /// <summary>How many people the import reports in a full database, for the import bar.</summary>
    private const double ExpectedPeople = 460_000;

    /// <summary>Builds into the named slot for the database's version.</summary>
    public Task<BuildOutcome> BuildIntoAsync(
        FmDatabaseVersion source, SaveGameFile save,
        string slotName,
        IProgress<BuildProgress>? progress = null,
        CancellationToken cancellationToken = default,
        BuildFinishStep? finish = null,
        double? finishShare = null,
        bool readDetailedStats = true,
        bool rankSeasons = true)
        => BuildIntoAsync(
            source, save, DatabaseCatalog.SlotFor(source.Version, slotName, true), progress, cancellationToken, finish, finishShare, readDetailedStats, rankSeasons);

    /// <summary>
    /// Builds into the given slot through its BuildingPath; the slot's file is replaced only by the
    /// final move.
    /// </summary>
    public async Task<BuildOutcome> BuildIntoAsync(
        FmDatabaseVersion source, SaveGameFile save, DatabaseSlot slot,
        IProgress<BuildProgress>? progress = null,
        CancellationToken cancellationToken = default,
        BuildFinishStep? finish = null, double? finishShare = null,
        bool readDetailedStats = true, bool rankSeasons = true)
        => await BuildAsync(
            source, save, slot, progress, cancellationToken, finish, finishShare, readDetailedStats, rankSeasons);

    /// <summary>
    /// This is the order every build follows: import, apply the save, write save meta, trim,
    /// finish, log, then move. Any failure releases the pools, removes the working file and
    /// rethrows.
    /// </summary>
    private async Task<BuildOutcome> BuildAsync(
        FmDatabaseVersion source, SaveGameFile save, DatabaseSlot slot,
        IProgress<BuildProgress>? progress,
        CancellationToken cancellationToken,
        BuildFinishStep? finish, double? finishShare,
        bool readDetailedStats, bool rankSeasons)
    {
        // This is taken before any work, so the logged duration includes directory creation and
        // the import.
        var started = DateTime.UtcNow;
        var directory = Path.GetDirectoryName(slot.Path);
        // A slot path with no directory part falls back to the catalog root.
        Directory.CreateDirectory(string.IsNullOrEmpty(directory) ? DatabaseCatalog.Root : directory);

        // How the bar is measured: the full build's shares, with the finish step's share taken
        // out of them.
        var shares = StageShares.Full.WithFinishShare(finishShare);

        // Every stage writes to this working file and never to slot.Path. The slot's current
        // database stays usable until MoveIntoPlace.
        var working = slot.BuildingPath;
        try
        {
            var importer = new PlayerDbImportService();
            var import = await importer.ImportAsync(
                source, working, new Progress<ImportProgress>(p =>
                    progress?.Report(new BuildProgress(
                        "Importing the FM database", p.ToString(),
                        shares.Import * ImportFraction(p)))),
                cancellationToken, false);

            var loader = new SaveGameLoadService();
            var loaded = await loader.ApplyAsync(
                save.Path, working, gameDate: null,
                new Progress<SaveApplyProgress>(p =>
                    progress?.Report(new BuildProgress(
                        "Applying the save",
                        // A bare fraction is a progress bar wearing a label - name the figures
                        // whenever the stage has a total.
                        p.Total is null
                            ? p.Stage
                            : $"{p.Stage} ({p.Done:N0}/{p.Total:N0})",
                        shares.AfterImport + shares.Apply * ApplyFraction(p)))),
                cancellationToken,
                // The slot's previous database, when there is one, is what the port restores from.
                retainLocatorMissesFromDbPath: slot.Exists ? slot.Path : null,
                readDetailedStats: readDetailedStats,
                rankSeasons: rankSeasons);

            // Save meta goes into the working copy before the trim. The trim then adds its own
            // PlayerCount and removal keys to the same meta table.
            WriteSaveMeta(working, save, loaded);
            progress?.Report(new BuildProgress(
                "Trimming to the save", "deleting players outside the loaded leagues",
                shares.AfterApply));
            var pruned = await PruneToSaveAsync(working, cancellationToken);

            // Orphaned rows are mentioned only when there were some.
            var trimmed =
                $"trimmed to {pruned.Kept:N0} players in the save " +
                $"({pruned.Removed:N0} removed)" +
                (pruned.OrphanRows > 0 ? $" and {pruned.OrphanRows:N0} orphaned rows" : "");

            // The indexes go in after the save is applied and the database trimmed: CREATE INDEX
            // walks the whole table once, which costs less than keeping every index up to date
            // through the writes.
            await (finish ?? DefaultFinish)(working, shares.AfterPrune, shares.Index, progress, cancellationToken);

            // The log is written after the finish step and before the move. Its row is therefore
            // inside the file that lands in the slot.
            AppendImportLog(working, save, loaded, mode: "full", started, new Dictionary<string, object?>
            {
                ["updated"]          = loaded.Result.Updated,
                ["inserted"]         = loaded.Result.Inserted,
                ["detailedStatsRows"]= loaded.DetailedStats?.RowsWritten,
                ["snapshotRows"]     = loaded.AttributeSnapshot?.RowsWritten,
                ["retainedRows"]     = loaded.Retention?.TotalRows,
                ["retentionSkipped"] = loaded.Retention?.Skipped,
            });

            // Everything reading or writing the file is done; release it, then move the working
            // copy into place so a failure here leaves the previous database intact.
            SqliteConnection.ClearAllPools();
            MoveIntoPlace(working, slot.Path);

            var result = loaded.Result;
            return new BuildOutcome(
                slot.Path, source.Version, save.Name, FullRebuild: true,
                $"Built {Path.GetFileName(slot.Path)}: imported {import.People:N0} players, " +
                $"updated {result.Updated:N0} from {result.LiveRecords:N0} save records " +
                $"({result.ResolvedPercent:F1}% resolved, {result.Unresolved:N0} unresolved), " +
                $"{result.DatesApplied:N0} dates of birth corrected " +
                $"({result.DatesTakenFromTheSave:N0} from the save over a reused uid, " +
                $"{result.ReusedUidsRenamed:N0} of those rows renamed with it), " +
                $"{result.ClubsUpdated:N0} clubs changed of {result.ClubsPlaced:N0} placed " +
                $"({result.ClubsChangedPercent:F1}%), {result.ClubsCleared:N0} freed of a club, " +
                $"{result.DivisionsUpdated:N0} clubs promoted or relegated, " +
                $"loaded {loaded.Squads.PlayerMappings:N0} squad player mappings, " +
                $"{loaded.Trophies.Trophies:N0} manager trophies, " +
                $"snapshotted {loaded.AttributeSnapshot?.RowsWritten ?? 0:N0} players' attributes " +
                $"for {loaded.AttributeSnapshot?.Season ?? "no season"}, " +
                (loaded.Retention is { } r ? r.Describe() + ", " : "") +
                trimmed + ", indexed.");
        }
        catch
        {
            // Release the file first: a cancelled build still has the connection open here.
            SqliteConnection.ClearAllPools();
            // This makes three attempts 100 ms apart. If all fail, the working file stays behind
            // and the original exception still propagates.
            TryDelete(working);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// What each stage of a build costs as a share of the whole. A finish step's share is taken
    /// out of the three stages that write rows, in proportion.
    /// </summary>
    private sealed record StageShares(
        double Import, double Apply, double Prune, double Index)
    {
        /// <summary>A new share is taken out of the three writing stages, in proportion.</summary>
        public StageShares WithFinishShare(double? share)
        {
            // Null, zero, negative and anything of 1 or more all match here, so the shares stay as
            // they are. For example, a share of 0.2 scales the writing stages by 0.8 / 0.97 ≈
            // 0.825, giving Import ≈ 0.388, Apply ≈ 0.379, Prune ≈ 0.033 and Index 0.2, which
            // still add up to 1.
            if (share is not > 0 or >= 1)
                return this;

            var kept = Import + Apply + Prune;
            // If all three writing stages are zero, this avoids dividing by zero; the finish step
            // then gets its share and nothing else moves.
            var scale = kept <= 0 ? 0 : (1 - share.Value) / kept;
            return new StageShares(Import * scale, Apply * scale, Prune * scale, share.Value);
        }

        /// <summary>
        /// Cumulative end points of each stage. For the full shares they are 0.47, 0.93 and 0.97,
        /// and indexing fills the rest to 1.00.
        /// </summary>
        public double AfterImport => Import;
        public double AfterApply => AfterImport + Apply;
        public double AfterPrune => AfterApply + Prune;

        /// <summary>A full career build.</summary>
        public static readonly StageShares Full = new(0.47, 0.46, 0.04, 0.03);
        /// <summary>An incremental update.</summary>
        public static readonly StageShares Incremental = new(0.07, 0.80, 0.06, 0.07);
    }

    /// <summary>A finish step for a build that is only exported: it adds nothing, not even the indexes.</summary>
    public static Task ExportOnlyFinish(
        string working, double progressFrom, double progressSpan,
        IProgress<BuildProgress>? progress, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// The default finish step only builds the indexes.
    /// </summary>
    private static Task DefaultFinish(
        string working, double progressFrom, double progressSpan,
        IProgress<BuildProgress>? progress, CancellationToken cancellationToken)
        => IndexAsync(working, progressFrom, progressSpan, progress, cancellationToken);

    private static Task IndexAsync(
        string working, double progressFrom, double progressSpan,
        IProgress<BuildProgress>? progress, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            using var connection = BuildConnection.Open(working);
            var done = 0;
            PlayerDbSchema.CreateIndexes(connection, column =>
            {
                // Cancellation is only seen between indexes. The token given to Task.Run stops the
                // work only if it has not started yet.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BuildProgress("Indexing", column,
                    progressFrom + progressSpan * Math.Clamp(done++ / ExpectedIndexes, 0, 1)));
            });
            connection.Close();
        }, cancellationToken);

    /// <summary>
    /// Records what was imported and how it went in the database's import log. A failure to
    /// write the log does not fail the build.
    /// </summary>
    private static void AppendImportLog(
        string databasePath, SaveGameFile save, LoadedSave loaded, string mode,
        DateTime startedUtc, Dictionary<string, object?> detail)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={databasePath}");
            connection.Open();
            PlayerDbSchema.EnsureImportLogTable(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO import_log
                    (CareerId, SaveName, SavePath, SaveGameDate, Mode, AppliedUtc, DurationMs, Detail)
                VALUES ($career, $name, $path, $date, $mode, $utc, $ms, $detail);
                """;
            // Without a header, the career id is logged as 0.
            command.Parameters.AddWithValue("$career", (long)(loaded.Header?.CareerId ?? 0));
            command.Parameters.AddWithValue("$name", save.Name);
            command.Parameters.AddWithValue("$path", save.Path);
            // A missing game date is stored as an empty string, not NULL.
            command.Parameters.AddWithValue("$date", loaded.GameDate?.ToString("O") ?? "");
            command.Parameters.AddWithValue("$mode", mode);
            command.Parameters.AddWithValue("$utc", DateTime.UtcNow.ToString("O"));
            // The duration covers everything from the start up to the log, but not the move, and
            // is truncated to whole milliseconds.
            command.Parameters.AddWithValue("$ms", (long)(DateTime.UtcNow - startedUtc).TotalMilliseconds);
            command.Parameters.AddWithValue("$detail", DetailJson(detail));
            command.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // A log is not worth the build that produced it.
        }
    }

    private static string DetailJson(IReadOnlyDictionary<string, object?> detail)
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new System.Text.Json.Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            foreach (var (key, value) in detail)
            {
                switch (value)
                {
                    // Null entries are left out rather than written as JSON null. For example,
                    // with no detailed stats the detail holds no "detailedStatsRows" key.
                    case null: break;
                    case string s: writer.WriteString(key, s); break;
                    case bool b: writer.WriteBoolean(key, b); break;
                    case int i: writer.WriteNumber(key, i); break;
                    case long l: writer.WriteNumber(key, l); break;
                    case double d: writer.WriteNumber(key, d); break;
                    // Any other type is stored as its ToString text.
                    default: writer.WriteString(key, value.ToString()); break;
                }
            }
            writer.WriteEndObject();
        }
        // WrittenSpan is read only after the using block has disposed the writer, which flushes
        // it. Reading it inside the block could return a truncated object.
        return System.Text.Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static void MoveIntoPlace(string working, string destination)
    {
        // There are three tries in all, attempts 0 to 2, with a pool clear and a 100 ms pause
        // after each of the first two failures.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Until this succeeds, slot.Path still holds the previous database. That is also
                // the file the save's port read from.
                File.Move(working, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The build's connections are released up front; anything still holding the
                // destination open is another connection in this process, so clear the pools
                // and try twice more.
                if (attempt < 2)
                {
                    SqliteConnection.ClearAllPools();
                    Thread.Sleep(100);
                    continue;
                }

                // The replaced database is left exactly as it was.
                throw new IOException(
                    $"The finished build could not be moved onto {destination} ({ex.Message}). " +
                    $"Something else is holding one of the two files open - the app has this " +
                    $"database open if it is running on it.", ex);
            }
        }
    }

    /// <summary>
    /// Deletes the players who belong to no league the save has loaded, along with the rows that
    /// pointed at them, records the counts in meta and compacts the file.
    /// </summary>
    private static async Task<PruneResult> PruneToSaveAsync(
        string databasePath, CancellationToken cancellationToken)
    {
        // The deletes, the recount and the meta writes share one transaction, so the trim applies
        // completely or not at all.
        await using var connection = new SqliteConnection($"Data Source={databasePath}");
        await connection.OpenAsync(cancellationToken);

        // VACUUM cannot run inside a transaction, so it comes after the commit.
        var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        long removed;
        long kept;
        long orphans;
        SqliteCommand count;
        try
        {
            static async Task<long> Exec(SqliteConnection connection, SqliteTransaction transaction,
                string sql, CancellationToken cancellationToken)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                return await command.ExecuteNonQueryAsync(cancellationToken);
            }

            // Only rows that are exactly 0 go. A NULL IsInLoadedLeague fails the comparison, so
            // that player is kept.
            removed = await Exec(connection, transaction,
                "DELETE FROM players WHERE IsInLoadedLeague = 0", cancellationToken);

            // Squad roster rows whose player was just deleted.
            orphans = await Exec(connection, transaction,
                """
                DELETE FROM save_squad_players
                 WHERE NOT EXISTS (SELECT 1 FROM players p WHERE p.UniqueId = save_squad_players.UniqueId)
                """, cancellationToken);

            // The squads keep their rows; their player counts are recomputed.
            if (orphans > 0)
                await Exec(connection, transaction,
                    """
                    UPDATE save_squads
                       SET PlayerCount =
                           (SELECT COUNT(*) FROM save_squad_players WHERE SquadId = save_squads.Id)
                    """, cancellationToken);

            // Season stats of the players deleted above.
            orphans += await Exec(connection, transaction,
                """
                DELETE FROM player_season_stats
                 WHERE NOT EXISTS (
                     SELECT 1 FROM players p WHERE p.UniqueId = player_season_stats.PlayerUniqueId)
                """, cancellationToken);

            // Eligibility rows left behind, in the same transaction.
            orphans += PlayerDbSchema.PruneEligibilityOrphans(connection, transaction);

            // The one count variable is reused for three commands in turn. Each using disposes its
            // command before the next is made.
            await using (count = connection.CreateCommand())
            {
                count.Transaction = transaction;
                count.CommandText = "SELECT COUNT(*) FROM players";
                kept = Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken));
            }

            await using (count = connection.CreateCommand())
            {
                count.Transaction = transaction;
                count.CommandText = "INSERT OR REPLACE INTO meta (Key, Value) VALUES ($k, $v);";
                var key = count.CreateParameter();
                key.ParameterName = "$k";
                var value = count.CreateParameter();
                value.ParameterName = "$v";
                count.Parameters.Add(key);
                count.Parameters.Add(value);
                // One command with two parameters is reused, and only the values change for each
                // key.
                foreach (var (k, v) in new Dictionary<string, string>
                {
                    ["PlayerCount"] = kept.ToString(),
                    ["PlayersRemovedAsUnloaded"] = removed.ToString(),
                })
                {
                    key.Value = k;
                    value.Value = v;
                    await count.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            // If anything above throws before the commit, disposing the transaction rolls it back
            // and the file keeps every player.
            await transaction.DisposeAsync();
        }

        // This rewrites the file to reclaim the space the deletes freed. If it is cancelled, the
        // committed deletes stand, but the build's catch still removes the working file.
        await using (count = connection.CreateCommand())
        {
            count.CommandText = "VACUUM;";
            await count.ExecuteNonQueryAsync(cancellationToken);
        }
        // OrphanRows adds up roster, season-stat and eligibility rows.
        return new PruneResult(kept, removed, orphans);
    }

    private static void WriteSaveMeta(string databasePath, SaveGameFile save, LoadedSave loaded)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();
        var meta = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["SaveName"] = save.Name,
            ["SavePath"] = save.Path,
            ["SaveGameDate"] = loaded.GameDate?.ToString("O") ?? "",
            ["SaveCareerId"] = loaded.Header?.CareerId.ToString() ?? "",
            ["SaveSquads"] = loaded.Squads.Squads.ToString(),
            ["SaveSquadPlayerMappings"] = loaded.Squads.PlayerMappings.ToString(),
            ["SaveManagerTrophies"] = loaded.Trophies.Trophies.ToString(),
            ["SaveClientDbFile"] = loaded.ClientDb?.Path is { } c ? Path.GetFileName(c) : "",
            ["SaveClientDbNote"] = loaded.ClientDb?.Note ?? "",
            ["SaveWagesUpdated"] = loaded.Result.WagesUpdated.ToString(),
            ["SaveWagesUpdatedPercent"] = loaded.Result.WagesUpdatedPercent.ToString("F1"),
            ["SaveWagesFromEarlierReaderCleared"] = loaded.Result.WagesFromEarlierReaderCleared.ToString(),
            ["SaveInternationalCapsUpdated"] = loaded.Result.InternationalCapsUpdated.ToString(),
            ["SaveInternationalCapsUpdatedPercent"] = loaded.Result.InternationalCapsUpdatedPercent.ToString("F1"),
            ["SaveContractsUpdated"] = loaded.Result.ContractsUpdated.ToString(),
            ["SaveContractsUpdatedPercent"] = loaded.Result.ContractsUpdatedPercent.ToString("F1"),
            ["SaveBioBlocksContested"] = loaded.Result.ContestedBioBlocks.ToString(),
            ["SaveClubCodesFromTeamLists"] = loaded.Result.ClubCodesFromTeamLists.ToString(),
            ["SaveClubCodesFromOrdering"] = loaded.Result.ClubCodesFromOrdering.ToString(),
            ["SaveClubCodesFromClubRecords"] = loaded.Result.ClubCodesFromClubRecords.ToString(),
            ["SaveClubRecordVoteAgreement"] =
                $"{loaded.Result.ClubRecordCodesAgreeingWithVote}/" +
                $"{loaded.Result.ClubRecordCodesCheckedAgainstVote}",
            ["SaveClubCodesFromContracts"] = loaded.Result.ClubCodesFromContracts.ToString(),
            ["SaveLoansRead"] = loaded.Result.LoansRead.ToString(),
            ["SaveCreatedIdentitiesRefreshed"] = loaded.Result.CreatedIdentitiesRefreshed.ToString(),
            ["SaveRetirementTableFound"] = loaded.Result.RetirementTableFound ? "1" : "0",
            ["SaveRetirementsMarked"] = loaded.Result.RetirementsMarked.ToString(),
            ["SaveInterestReports"] = loaded.Result.InterestReportsRead.ToString(),
            ["SaveInterestVerdicts"] = loaded.Result.InterestVerdictsRead.ToString(),
            ["SaveDetailedStatsSeason"] = loaded.DetailedStats?.Season ?? "",
            ["SaveDetailedStatsRows"] = loaded.DetailedStats?.RowsWritten.ToString() ?? "",
            ["SaveDetailedStatsClubRate"] =
                loaded.DetailedStats is { } d ? d.ClubRate.ToString("P1") : "",
            ["SaveAttributeSnapshotSeason"] = loaded.AttributeSnapshot?.Season ?? "",
            ["SaveAttributeSnapshotRows"] = loaded.AttributeSnapshot?.RowsWritten.ToString() ?? "",
            ["SaveAppliedUtc"] = DateTime.UtcNow.ToString("O"),
            ["Layer"] = "1+2+3 (shipped database, career changeset and live save state)",
            ["PlayerScope"] = "in-save only (players outside the save's loaded leagues were deleted)",
        };
        // Managed-club entries are applied last, so they overwrite any key of the same name above.
        foreach (var (k, v) in ManagedClubResolver.ToMeta(loaded.ManagedClub))
            meta[k] = v;
        PlayerDbWriter.WriteMeta(connection, meta);
        connection.Close();
    }

    private static void TryDelete(string path)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // A file that is already gone ends the loop on the first attempt.
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Once all three attempts fail, the method returns without throwing.
                Thread.Sleep(100);
            }
        }
    }

    private sealed record PruneResult(long Kept, long Removed, long OrphanRows);

    // Which part of the whole this stage has reached, for the build bar. These are estimates of
    // where the time goes on a full career build, and each value is the point the named stage
    // has ended at rather than begun.
    private static double ImportFraction(ImportProgress p) => p.Stage switch
    {
        "decompress" => 0.02,
        "nation table" => 0.03,
        "reading the database tables" => 0.04,
        "building the reference tables" => 0.13,
        "choosing the players" => 0.14,
        "decoding the players" => 0.37,
        "import" => 0.37 + 0.13 * Math.Clamp(p.Done / ExpectedPeople, 0, 1),
        "writing meta" or "writing the database" or "writing competitions" or "writing clubs" => 0.5,
        "writing players" => 0.51,
        _ when p.Stage.StartsWith("writing ", StringComparison.Ordinal) => 0.99,
        _ when p.Stage.StartsWith("index ", StringComparison.Ordinal) => 0.99,
        _ => 0,
    };

    // The span each stage covers; a stage with a total moves through its span as it goes.
    private static double ApplyFraction(SaveApplyProgress p)
    {
        // An unrecognised stage is placed at the end of the apply span.
        var (from, to) = p.Stage switch
        {
            "Building the person index"                => (0d, 0.08),
            "Reading the career-creation changeset"    => (0.08, 0.15),
            "Building the name tables"                 => (0.15, 0.20),
            "Reading live player records"              => (0.20, 0.30),
            "Locating bio blocks"                      => (0.30, 0.55),
            "Restoring players from the base database" => (0.53, 0.55),
            "Applying to the database"                 => (0.55, 0.75),
            "Adding newgens"                           => (0.75, 0.80),
            "Applying dates of birth"                  => (0.80, 0.85),
            "Reading appearance"                       => (0.85, 0.88),
            "Applying appearance"                      => (0.88, 0.93),
            "Recomputing ages"                         => (0.93, 0.99),
            "Reading squads"                           => (0.99, 1d),
            _                                          => (0.99, 1d),
        };

        // A null, zero or negative total reports the stage's start and never divides by it.
        if (p.Total is not > 0)
            return from;

        // For example, 50 of 200 in "Applying to the database" gives 0.55 + 0.20 × 0.25 = 0.60,
        // which BuildAsync turns into 0.47 + 0.46 × 0.60 ≈ 0.746 of the whole bar.
        return from + (to - from) * Math.Clamp((double)p.Done / p.Total.Value, 0, 1);
    }
}
