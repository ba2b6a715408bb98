namespace IxreVia.Contracts.Import;

/// <summary>
/// The outcome of <see cref="IGameFiles.AddCandidateToShortlistAsync"/> /
/// <see cref="IGameFiles.RemoveCandidateFromShortlistAsync"/> — a shortlist change is
/// never all-or-nothing.
/// </summary>
public sealed record ShortlistResult(
    ShortlistChange Outcome,
    int PlayerCount,
    bool ReplacedFmFile = false,
    string? Error = null)
{
    /// <summary>
    /// True when the caller should refresh dependants — the shortlist icon, a count
    /// badge, anything that queries the shortlist: on an addition as well as a removal.
    /// </summary>
    public bool Changed => Outcome is ShortlistChange.Added or ShortlistChange.Removed;
}
