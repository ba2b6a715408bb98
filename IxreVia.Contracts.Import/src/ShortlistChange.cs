namespace IxreVia.Contracts.Import;

/// <summary>
/// Whether a shortlist operation changed the file, found nothing to change, or failed (an
/// <see cref="IGameFiles.AddCandidateToShortlistAsync"/> on
/// an id the file already holds is <see cref="AlreadyPresent"/>; a
/// <see cref="IGameFiles.RemoveCandidateFromShortlistAsync"/> on an id it doesn't is
/// <see cref="NotPresent"/>).
/// </summary>
public enum ShortlistChange
{
    /// <summary>The id wasn't in the file and has been written in.</summary>
    Added,
    /// <summary>The id was already in the file — nothing to change.</summary>
    AlreadyPresent,
    /// <summary>The id was in the file and has been taken out.</summary>
    Removed,
    /// <summary>The id wasn't in the file — nothing to change.</summary>
    NotPresent,
    /// <summary>Something else went wrong — no save selected, file missing, etc.</summary>
    Failed,

    // Other names the save's shortlist writer and the app's service give the same outcomes. The
    // outcome stays in the process (never stored, sent, listed or shown by name).
    Unchanged = AlreadyPresent,
    NotFound = NotPresent,
    Error = Failed,
}
