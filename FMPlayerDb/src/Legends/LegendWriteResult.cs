namespace FMPlayerDb.Legends;

/// <summary>
/// What an apply actually did. <see cref="EditsVerified"/> counts what was found again on the
/// written file.
/// </summary>
public sealed record LegendWriteResult(
    string OutputPath,
    string BackupPath,
    int Placed,
    int Skipped,
    int EditsWritten,
    int EditsVerified,
    IReadOnlyList<LegendPlacementResult> Placements,
    string Log);
