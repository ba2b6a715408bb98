using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Shortlists;

/**
<summary>
Scout changes held locally while the game is unavailable.
</summary>
<remarks>
Nothing here has been written. It is the difference between the saved shortlists and what
scouting wanted the saved shortlists to be, noted down until they can be applied.
</remarks>
*/
public sealed class PendingSaveShortlists
{
    /**
    <summary>
    Changes to scout-created shortlists, in the order they were made.
    </summary>
    */
    public List<ShortlistChangeDto> Players { get; set; } = [];

    /**
    <summary>
    Staff shortlist membership gained since the last write.
    </summary>
    */
    public List<long> StaffAdded { get; set; } = [];

    /**
    <summary>
    Staff shortlist membership lost since the last write.
    </summary>
    */
    public List<long> StaffRemoved { get; set; } = [];

    /**
    <summary>
    The target list's pending change, if any.
    </summary>
    */
    public PendingTargetList? Targets { get; set; }

    /**
    <summary>
    True when there is nothing held.
    </summary>
    */
    public bool IsEmpty => Players.Count == 0 && StaffAdded.Count == 0 && StaffRemoved.Count == 0 && Targets is null;

    /**
    <summary>
    How many changes are held, however they combine.
    </summary>
    */
    public int Count => Players.Count + StaffAdded.Count + StaffRemoved.Count + (Targets?.Count ?? 0);

    /**
    <summary>
    Records a scout change for the next write.
    </summary>
    */
    public void QueuePlayer(ShortlistChangeDto change) => ShortlistChangeLog.Append(Players, change);

    /**
    <summary>
    Records a staff shortlist membership change for the next write.
    </summary>
    */
    public void QueueStaff(IEnumerable<long> added, IEnumerable<long> removed)
    {
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(removed);

        // Removals are taken before additions, so an id passed in both sequences ends up added.
        // Each id sits in at most one of the two lists, and never twice in either. A removal
        // cancels a pending addition instead of keeping both.
        foreach (var uid in removed)
        {
            StaffAdded.Remove(uid);
            if (!StaffRemoved.Contains(uid)) StaffRemoved.Add(uid);
        }

        // An addition likewise cancels a pending removal. Because additions come last, they win
        // over removals in the same call.
        foreach (var uid in added)
        {
            StaffRemoved.Remove(uid);
            if (!StaffAdded.Contains(uid)) StaffAdded.Add(uid);
        }
    }

    /**
    <summary>
    Removes what a write accounted for, keeping anything added or changed since the write began.
    </summary>
    <remarks>
    The next write carries everything that was pending when it started, so clearing by taking it all away
    would discard a change that arrived while it was being written, without it ever having reached the game.
    A change that matches an entry exactly is assumed to be that same entry and cleared with it, since what
    would distinguish them has been lost by this point. The target list is cleared only if its players are
    still the ones that were written.
    </remarks>
    */
    public void Forget(PendingSaveShortlists written)
    {
        ArgumentNullException.ThrowIfNull(written);

        // List.Remove takes out only the first entry equal to each written change. A second
        // identical change made since the write began therefore stays pending.
        foreach (var change in written.Players) Players.Remove(change);
        foreach (var uid in written.StaffAdded) StaffAdded.Remove(uid);
        foreach (var uid in written.StaffRemoved) StaffRemoved.Remove(uid);

        // SequenceEqual is order-sensitive, so a reordering since the write began keeps the target
        // list pending. A write that carried no target list never clears the current one.
        if (written.Targets is { } writtenTargets &&
            Targets is { } nowTargets &&
            nowTargets.Uids.SequenceEqual(writtenTargets.Uids))
        {
            Targets = null;
        }
    }

    /**
    <summary>
    Independent copy.
    </summary>
    */
    public PendingSaveShortlists Copy() => new()
    {
        Players = Players.ToList(),
        StaffAdded = StaffAdded.ToList(),
        StaffRemoved = StaffRemoved.ToList(),
        Targets = Targets?.Copy(),
    };

    /**
    <summary>
    Scout-list changes in plain words, with additions and removals tallied per shortlist.
    </summary>
    */
    public IReadOnlyList<string> DescribePlayers()
    {
        var lines = new List<string>();

        // Tallies are keyed through the applier's name comparer, so a rename can carry them over.
        var comparer = ShortlistChangeApplier.Names;
        var added = new Dictionary<string, int>(comparer);
        var removed = new Dictionary<string, int>(comparer);

        // Every list with a tally, in the order first seen, so the changes to one list are read
        // out as one group.
        var order = new List<string>();

        foreach (var change in Players)
        {
            // Names are trimmed so that "A" and " A " share one tally.
            var name = change.Name.Trim();

            switch (change.Kind)
            {
                case ShortlistChangeKind.Create:
                    lines.Add($"“{name}” made");
                    break;

                case ShortlistChangeKind.Rename:
                    {
                        // The tallies and the list's place in the order move to the new name.
                        var to = (change.NewName ?? "").Trim();
                        lines.Add($"“{name}” renamed “{to}”");
                        Carry(added, name, to);
                        Carry(removed, name, to);
                        // Renaming onto a name that is already in the order leaves it there twice.
                        // The Distinct below reads it once.
                        for (var i = 0; i < order.Count; i++)
                            if (comparer.Equals(order[i], name)) order[i] = to;
                        break;
                    }

                case ShortlistChangeKind.Delete:
                    lines.Add($"“{name}” deleted");
                    // A deleted list's tallies go with it, so they are not read out as changes
                    // to a list that no longer exists.
                    added.Remove(name);
                    // The name keeps its place in the order. If the list is tallied again later,
                    // it is read out at its old position.
                    removed.Remove(name);
                    break;

                case ShortlistChangeKind.Add:
                    Note(added, name);
                    break;

                case ShortlistChangeKind.Remove:
                    Note(removed, name);
                    break;

                case ShortlistChangeKind.Replace:
                    // A replace without ids reads as "set to 0 players".
                    lines.Add($"“{name}” set to {change.Uids?.Count ?? 0} {Noun(change.Uids?.Count ?? 0)}");
                    break;
            }
        }

        // Counts one change for a list, giving the list its place in the order the first time it is tallied.
        void Note(Dictionary<string, int> counts, string name)
        {
            // Both dictionaries are checked, so a list first tallied for removals is not ordered a
            // second time when it gets an addition.
            if (!added.ContainsKey(name) && !removed.ContainsKey(name)) order.Add(name);
            counts[name] = counts.GetValueOrDefault(name) + 1;
        }

        // Tally lines always follow every made, renamed, deleted and set line. For example, two
        // adds and one remove on "A" read "2 players added to “A”" then "1 player taken off “A”".
        foreach (var name in order.Distinct(comparer))
        {
            var changedAdded = added.GetValueOrDefault(name);
            if (changedAdded > 0) lines.Add($"{changedAdded} {Noun(changedAdded)} added to “{name}”");

            var changedRemoved = removed.GetValueOrDefault(name);
            if (changedRemoved > 0) lines.Add($"{changedRemoved} {Noun(changedRemoved)} taken off “{name}”");
        }

        // One list's tally carried over to its new name.
        static void Carry(Dictionary<string, int> counts, string from, string to)
        {
            // When renaming onto a name that already has a tally, the counts are summed. For
            // example, 2 carried onto 1 gives 3.
            if (counts.Remove(from, out var n)) counts[to] = counts.GetValueOrDefault(to) + n;
        }

        static string Noun(int size) => size == 1 ? "player" : "players";

        return lines;
    }

    /**
    <summary>
    Staff shortlist changes in plain words.
    </summary>
    */
    public IReadOnlyList<string> DescribeStaff()
    {
        var lines = new List<string>();
        // These count distinct ids, since QueueStaff never holds one twice.
        if (StaffAdded.Count > 0) lines.Add($"{StaffAdded.Count} added to FM's staff shortlist");
        if (StaffRemoved.Count > 0) lines.Add($"{StaffRemoved.Count} taken off FM's staff shortlist");
        return lines;
    }

    /**
    <summary>
    The held scout-list changes, applied over a set of FM shortlists that the game has.
    </summary>
    */
    public IReadOnlyList<string> Overlay(
        List<WorkingShortlist> lists,
        Func<string, string>? validateName = null) =>
        ShortlistChangeApplier.Apply(lists, Players, validateName);
}
