using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Shortlists;

/// <summary>
/// The changes to shortlists that are waiting to be worked out, kept merged so that none of them is made twice.
/// </summary>
public static class ShortlistChangeLog
{
    /// <summary>
    /// Adds a change to those waiting to be worked out, folding it into what is already asked for about the list
    /// where the two can be merged, and otherwise putting it last.
    /// </summary>
    public static void Append(List<ShortlistChangeDto> log, ShortlistChangeDto change)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(change);

        switch (change.Kind)
        {
            case ShortlistChangeKind.Add:
            case ShortlistChangeKind.Remove:
                // An earlier add or remove of the same player on this list is merged with this one; any other
                // change to the list ends the search.
                for (var i = log.Count - 1; i >= 0; i--)
                {
                    var earlier = log[i];
                    if (!Touches(earlier, change.Name)) continue;
                    // Merging across such a change could move a player change past a replace or
                    // delete and alter the result.
                    if (earlier.Kind is not (ShortlistChangeKind.Add or ShortlistChangeKind.Remove)) break;
                    if (earlier.Uid != change.Uid) continue;

                    // The same change is already waiting: Add 7 twice leaves one.
                    if (earlier.Kind == change.Kind) return;
                    // Only the later of the two decides whether the player is on the list. Add 7
                    // then Remove 7 leaves Remove 7, which still takes him off if he was there
                    // before.
                    log.RemoveAt(i);
                    log.Add(change);
                    return;
                }
                break;

            case ShortlistChangeKind.Delete:
            {
                // Indexes are gathered from the end down, so removing them in this order never
                // shifts one still to be removed.
                var touched = new List<int>();
                for (var i = log.Count - 1; i >= 0; i--)
                {
                    var earlier = log[i];
                    if (!Touches(earlier, change.Name)) continue;
                    // Player changes to a list that is then deleted leave nothing behind, so they
                    // are dropped.
                    if (earlier.Kind is ShortlistChangeKind.Add or ShortlistChangeKind.Remove or ShortlistChangeKind.Replace)
                    {
                        touched.Add(i);
                        continue;
                    }
                    // A rename or delete stops the search; the player changes found so far are
                    // still dropped and the delete is queued.
                    if (earlier.Kind != ShortlistChangeKind.Create) break;

                    // Made and deleted before it was ever worked out: nothing is left to do.
                    touched.Add(i);
                    foreach (var index in touched)
                    {
                        log.RemoveAt(index);
                    }
                    return;
                }
                foreach (var index in touched)
                {
                    log.RemoveAt(index);
                }
                break;
            }

            case ShortlistChangeKind.Rename:
            {
                var newName = change.NewName ?? string.Empty;
                // Compared by case, so a rename that only changes case is still queued.
                if (string.Equals(change.Name.Trim(), newName.Trim(), StringComparison.Ordinal))
                {
                    // Renamed to the name it already has: nothing to work out.
                    return;
                }

                for (var i = log.Count - 1; i >= 0; i--)
                {
                    var earlier = log[i];
                    if (!Touches(earlier, change.Name)) continue;
                    // Chains merge: A to B, then B to C, becomes A to C.
                    if (earlier.Kind == ShortlistChangeKind.Rename && ShortlistChangeApplier.Names.Equals(earlier.NewName, change.Name))
                    {
                        log.RemoveAt(i);
                        // Back to the name the earlier rename started from is no rename at all.
                        var back = string.Equals(earlier.Name.Trim(), newName.Trim(), StringComparison.Ordinal);
                        if (!back)
                        {
                            log.Insert(i, earlier with { NewName = newName });
                        }

                        // The changes after the merged rename still ask for the list by the name this change
                        // started from, so they are moved to the new name.
                        RenameLater(log, back ? i : i + 1, change.Name, newName);
                        return;
                    }
                    if (earlier.Kind == ShortlistChangeKind.Create)
                    {
                        // Made and renamed before ever worked out: the list is made under its new name instead.
                        log[i] = earlier with { Name = newName };
                        RenameLater(log, i + 1, change.Name, newName);
                        return;
                    }
                    // Player changes are stepped over. A delete, or a rename away from this name,
                    // stops the search and this rename is queued.
                    if (earlier.Kind is not (ShortlistChangeKind.Add or ShortlistChangeKind.Remove or ShortlistChangeKind.Replace))
                    {
                        break;
                    }
                }
                break;
            }
        }

        log.Add(change);
    }

    /// <summary>Whether a change is to a list by this name, or renames a list to it.</summary>
    private static bool Touches(ShortlistChangeDto change, string name)
    {
        var comparer = ShortlistChangeApplier.Names;
        if (!comparer.Equals(change.Name.Trim(), name.Trim()))
        {
            // A rename onto the name counts too, so a later change by that name can find it.
            return change.Kind == ShortlistChangeKind.Rename && comparer.Equals((change.NewName ?? string.Empty).Trim(), name.Trim());
        }
        return true;
    }

    /// <summary>
    /// Moves the changes that ask for a list by its old name to its new one, from this point in the log on.
    /// </summary>
    private static void RenameLater(List<ShortlistChangeDto> log, int from, string oldName, string newName)
    {
        var comparer = ShortlistChangeApplier.Names;
        for (var i = from; i < log.Count; i++)
        {
            if (comparer.Equals(log[i].Name.Trim(), oldName.Trim()))
            {
                log[i] = log[i] with { Name = newName };
            }
        }
    }
}
