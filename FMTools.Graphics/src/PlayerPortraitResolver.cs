namespace FMTools.Graphics;

/// <summary>
/// Resolves a player's portrait by asking each registered source in order and
/// returning the first hit. The order is the list's order, so a source that
/// should win registers before one that should not.
/// </summary>
public sealed class PlayerPortraitResolver
{
    private readonly IReadOnlyList<IPlayerPortraitSource> _sources;

    public PlayerPortraitResolver(IEnumerable<IPlayerPortraitSource> sources)
    {
        // Copied once, so the order is fixed at construction and the sequence is not re-enumerated
        // on every lookup.
        _sources = sources.ToList();
    }

    public PlayerPortrait? Resolve(string uniqueId)
    {
        // A blank id never reaches any source.
        if (string.IsNullOrWhiteSpace(uniqueId)) return null;

        foreach (IPlayerPortraitSource source in _sources)
        {
            PlayerPortrait? portrait = source.TryRead(uniqueId);
            if (portrait is not null) return portrait;
        }

        return null;
    }
}
