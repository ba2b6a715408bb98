namespace IxreVia.Contracts.Shortlists;

/// <summary>One shortlist in the app's working copy: what it is called and who is on it.</summary>
public sealed class WorkingShortlist
{
    /// <param name="origin">
    /// The name the list had when this copy was made from it, if anything: null for a list made here.
    /// </param>
    public WorkingShortlist(string name, IEnumerable<long> playerIds, string? origin = null)
    {
        Name = name;
        // Duplicates are dropped, first place kept, and the ids copied: [5, 5, 7] gives [5, 7].
        PlayerIds = playerIds.Distinct().ToList();
        Origin = origin;
        // A list made here has no original ids, so any player on it counts as changed.
        OriginalIds = origin is null ? [] : [.. PlayerIds];
    }

    /// <summary>What the list is called now, renamed or not.</summary>
    public string Name { get; set; }

    /// <summary>What this copy started from, if anything: null for a list made here, where original ids is empty too.</summary>
    public string? Origin { get; }

    /// <summary>What it had when the copy was made: empty for a list there was none of.</summary>
    public IReadOnlyList<long> OriginalIds { get; }

    /// <summary>
    /// PlayersChanged compares in order, so a reorder counts as a change.
    /// </summary>
    public List<long> PlayerIds { get; }

    /// <summary>Renamed here: Origin is a name the list no longer has.</summary>
    public bool IsRenamed => Origin is not null && !string.Equals(Origin, Name, StringComparison.Ordinal);

    /// <summary>Its players differ from what they were when this copy was made.</summary>
    public bool PlayersChanged => !PlayerIds.SequenceEqual(OriginalIds);
}
