using FMReader.Models;

namespace FMDbApp.Services;

/// <summary>
/// Holds the intake candidates, the players as first read, and the confirmed players.
/// </summary>
public sealed class IntakeCandidateStore
{
    private IReadOnlyList<FoundPlayer> _candidates = [];
    private IReadOnlyList<FoundPlayer> _originals  = [];
    private IReadOnlyList<FoundPlayer> _confirmed  = [];

    /// <summary>
    /// The list is kept as passed, not copied.
    /// </summary>
    public void Set(IReadOnlyList<FoundPlayer> candidates)
    {
        _candidates = candidates;
    }

    /// <summary>
    /// Replaces one candidate after a change - a detail edit, or a rescore - so every surface that
    /// re-reads the set after this moment shows it.
    /// </summary>
    public void Replace(int index, FoundPlayer candidate)
    {
        // An out-of-range index is ignored without error.
        if (index < 0 || index >= _candidates.Count) return;
        // A new list is built instead of writing into the held one, so the list given to Set and
        // any reader still holding it are not changed.
        var all = _candidates.ToList();
        all[index] = candidate;
        _candidates = all;
    }

    /// <summary>
    /// Returns null rather than throwing when the index is out of range.
    /// </summary>
    public FoundPlayer? Get(int index)
        => index >= 0 && index < _candidates.Count ? _candidates[index] : null;

    /// <summary>
    /// What the save read before anything was edited, so the review screen can show what an edit
    /// changed.
    /// </summary>
    public void SetOriginals(IReadOnlyList<FoundPlayer> originals)
    {
        _originals = originals;
    }

    public FoundPlayer? GetOriginal(int index)
        => index >= 0 && index < _originals.Count ? _originals[index] : null;

    /// <summary>The confirmed players.</summary>
    public void SetConfirmed(IReadOnlyList<FoundPlayer> players)
    {
        _confirmed = players;
    }

    /// <summary>
    /// The confirmed player at the index, or null.
    /// </summary>
    public FoundPlayer? GetConfirmed(int index)
    {
        return index >= 0 && index < _confirmed.Count ? _confirmed[index] : null;
    }

    public void Clear()
    {
        _candidates = [];
        _originals  = [];
        _confirmed  = [];
    }
}
