using System.Data.Common;
using DuckDB.NET.Data;
using FMPlayerDb;

namespace FMScoring;

/// Both read passes write through a guard — measure, decide, then write — because DuckDB
/// allows one writer per file. `FMScore` holds a whole-file writer for the first pass and a
/// hand-off writer for the second. Inside `fmbin refresh` the two passes share one connection
/// and the orchestrator owns the write slot for the whole run, so each pass *stages* a typed
/// data file and the orchestrator flushes the run as one statement batch after the last pass
/// (`--defer-derived-writes`, docs/postgres-backend.md §7). This is the write half of the seam
/// `ReadSource` (below) is the read half of.
internal static class PassWrites
{
    /// The pass's writer, staged as a file under a run so the writes batch into one flush; a
    /// standalone pass writes directly, exactly as before the seam (docs/postgres-backend.md
    /// §7). Configure the writer (`Additive`, `EmptyOrder`) BEFORE calling this.
    public static DuckRowWriter Staged(DuckRowWriter writer, bool partOfRun)
        => partOfRun ? writer.StagedInFile() : writer;

    /// The fields a pass NULLs before writing (the current-ability prep) — published with the
    /// file batch so the clears land atomically with the writes. Not needed outside a run.
    public static void Clear(DuckDBConnection connection, bool partOfRun,
        IReadOnlyCollection<string> cleared)
    {
        // Inside a run the clears travel with the deferred batch in Finish, so running them here
        // would land outside it. An empty list would build the invalid "UPDATE players SET ;", so
        // it returns early.
        if (partOfRun || cleared.Count == 0) return;
        // Each name becomes "name = NULL", so ["A", "B"] gives "UPDATE players SET A = NULL, B =
        // NULL;".
        DuckBuild.Execute(connection, "UPDATE players SET "
            + string.Join(", ", cleared.Select(c => c + " = NULL")) + ";");
    }

    /// The pass's write turn, then its writes. Standalone: wait out the orchestrator's initial
    /// `board` publish (the cursor reports no requery during reads other than its own writes),
    /// then apply the writer inline. Inside a run: hand the writer's file batch (and the
    /// clears) to the orchestrator's flush, which publishes — and fires the snapshot —
    /// atomically (docs/postgres-backend.md §7, §1).
    public static void Finish(DuckDBConnection connection, DuckRowWriter? writer,
        bool partOfRun, IReadOnlyCollection<string>? cleared = null,
        WriteTurn? turn = null, CancellationToken cancellationToken = default)
    {
        if (!partOfRun)
        {
            // Standalone, the writes apply only after the turn is granted, never before.
            turn?.Wait(cancellationToken);
            writer?.Apply();
            return;
        }
        // A writer's deferred batch carries the clears itself. With no writer, the clears alone
        // become a batch keyed on players.UniqueId. With neither, nothing is registered.
        var prepared = writer is not null ? writer.PrepareDefer(cleared)
            : cleared is { Count: > 0 }
                ? DeferredWrites.PrepareClear(connection, "players", "UniqueId", cleared)
                : null;
        // The batch is prepared first and handed to the flush only once the turn comes.
        turn?.Wait(cancellationToken);
        if (prepared is not null) DeferredWrites.Register(connection, prepared);
    }
}
