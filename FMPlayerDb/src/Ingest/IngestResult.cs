using FMPlayerDb.Ingest.Holders;

namespace FMPlayerDb.Ingest;

/// <summary>Outcome of an ingest — counts for output, whether it actually ran, and the holders.</summary>
/// <param name="Players">Player rows written.</param>
/// <param name="NewHolders">Holder (PLAYER_UID) rows minted by this ingest.</param>
/// <param name="MatchedHolders">Places that took the matching path (by row, not by holder).</param>
/// <param name="Conflicts">Names in this save already held by someone else.</param>
/// <param name="Fills">How many rows each locator fill pass completed (see <see cref="LocatorFillCounts"/>).</param>
/// <param name="PriorRefusal">Non-null = the ingest refused; nothing committed (see DESIGN.md).</param>
/// <param name="Unidentified">Rows written in quarantine for having no saved locator.</param>
/// <param name="StatRowsReattributed">Career rows re-pointed to another holder by a merge.</param>
/// <param name="Holders">Every holder minted — the caller follows them with player headers.</param>
/// <param name="Steps">How long each phase took; empty unless the caller asked to time (<c>--diag</c>).</param>
public sealed record IngestResult(int Players, int NewHolders, int MatchedHolders, int Conflicts,
    LocatorFillCounts Fills, string? PriorRefusal, int Unidentified, int StatRowsReattributed,
    IReadOnlyList<PlayerHolder> Holders)
{
    public IReadOnlyList<(string Phase, TimeSpan Elapsed)> Steps { get; init; } = [];
}
