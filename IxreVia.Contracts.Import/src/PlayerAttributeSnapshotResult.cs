namespace IxreVia.Contracts.Import;

// Outcome of resolving a save's attribute snapshot section and importing the
// player attribute rows.
public sealed record PlayerAttributeSnapshotResult(
    string Season,
    int PlayersFound,
    int RowsWritten,
    int SkippedStale);
