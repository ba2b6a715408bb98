namespace IxreVia.Contracts.Shortlists;

/**
<summary>
Scout changes to the target list, held locally while the game is unavailable.
</summary>
<remarks>
Nothing here has been written. It is the difference between the saved list and what scouting wanted the saved
list to be, noted down until the game is reachable again.
</remarks>
*/
public sealed class PendingTargetList
{
    /**
    <summary>
    The target list's name.
    </summary>
    */
    public const string ListName = "Backroom Targets";

    /**
    <summary>
    The target list's players as they stand after the pending changes, in their own order.
    </summary>
    */
    public List<long> Uids { get; set; } = [];

    /**
    <summary>
    Players added since the list was written, in the order they were added.
    </summary>
    */
    public List<string> Added { get; set; } = [];

    /**
    <summary>
    Players removed since the list was written, keeping the order they held in it.
    </summary>
    */
    public List<string> Removed { get; set; } = [];

    /**
    <summary>Changes held, for showing how much is waiting.</summary>
    <remarks>At least one, so an empty list still reads as something waiting.</remarks>
    */
    public int Count => Math.Max(1, Added.Count + Removed.Count);

    /**
    <summary>
    These changes in plain sentences.
    </summary>
    */
    public IReadOnlyList<string> Describe()
    {
        // With nothing added or removed this returns no lines, even though Count still reports one
        // change.
        var lines = new List<string>();
        // All additions are read before any removal, whatever order they happened in. Each group
        // keeps its list's own order.
        lines.AddRange(Added.Select(static name => "Added: " + name));
        lines.AddRange(Removed.Select(static name => "Removed: " + name));
        return lines;
    }

    /**
    <summary>Independent copy.</summary>
    */
    public PendingTargetList Copy() => new()
    {
        Uids = Uids.ToList(),
        Added = Added.ToList(),
        Removed = Removed.ToList(),
    };
}
