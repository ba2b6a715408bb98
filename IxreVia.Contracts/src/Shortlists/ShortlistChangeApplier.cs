using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Shortlists;

/// <summary>
/// Works a list of <see cref="ShortlistChangeDto"/> out against a working copy of the lists it changes. One place
/// for what a change does to a list, so every side that applies changes agrees about the result.
/// </summary>
public static class ShortlistChangeApplier
{
    /// <summary>How list names are compared wherever changes are applied or merged.</summary>
    public static StringComparer Names { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Works every change through <see cref="Apply"/>, in order: one change can make a list that a later
    /// one puts a player on or renames. Returns what could not be done.
    /// </summary>
    public static IReadOnlyList<string> Apply(List<WorkingShortlist> lists, IEnumerable<ShortlistChangeDto> changes, Func<string, string?>? validateName = null)
    {
        ArgumentNullException.ThrowIfNull(lists);
        ArgumentNullException.ThrowIfNull(changes);

        var problems = new List<string>();
        foreach (var change in changes)
        {
            // A change that fails is noted and the later ones still run.
            var problem = Apply(lists, change, validateName);
            if (problem is not null)
            {
                problems.Add(problem);
            }
        }
        return problems;
    }

    /// <summary>
    /// Works one change through against a working copy of the lists. A rename onto the name of another list
    /// is refused. Returns why the change was not done, or null when it was.
    /// </summary>
    public static string? Apply(List<WorkingShortlist> lists, ShortlistChangeDto change, Func<string, string?>? validateName = null)
    {
        var name = change.Name.Trim();
        // Matched without regard to case, so "Targets" and "targets" are one list.
        var existing = Find(lists, name);

        switch (change.Kind)
        {
            case ShortlistChangeKind.Create:
                if (existing is not null)
                {
                    // Already there: left as it is.
                    return null;
                }
                if (Invalid(name, validateName) is { } noName)
                {
                    return $"\"{name}\" was not made: {noName}";
                }
                lists.Add(new WorkingShortlist(name, []));
                return null;

            case ShortlistChangeKind.Rename:
                // A missing new name becomes empty, which Invalid refuses.
                var newName = (change.NewName ?? string.Empty).Trim();
                if (existing is null)
                {
                    return $"\"{name}\" was not renamed to \"{newName}\": it is not there any more.";
                }
                if (Invalid(newName, validateName) is { } noNewName)
                {
                    return $"\"{name}\" was not renamed: {noNewName}";
                }
                // Find can return this same list when only the case changes, as "Targets" to
                // "TARGETS"; that rename goes through.
                var taken = Find(lists, newName);
                if (taken is not null && !ReferenceEquals(taken, existing))
                {
                    // Refused rather than leaving two lists with the same name.
                    return $"\"{name}\" was not renamed: there is already a list called \"{newName}\".";
                }
                existing.Name = newName;
                return null;

            case ShortlistChangeKind.Delete:
                // Deleting a list that is not there is not reported.
                if (existing is not null)
                {
                    lists.Remove(existing);
                }
                return null;

            case ShortlistChangeKind.Add:
            case ShortlistChangeKind.Replace:
                // A list that is not there is made first, under the same name rules as Create.
                if (existing is null)
                {
                    if (Invalid(name, validateName) is { } noListName)
                    {
                        return $"\"{name}\" was not made: {noListName}";
                    }
                    existing = new WorkingShortlist(name, []);
                    lists.Add(existing);
                }
                if (change.Kind == ShortlistChangeKind.Replace)
                {
                    existing.PlayerIds.Clear();
                    // Ids of zero or less are dropped and repeats kept once: [3, 0, 3, -1, 8]
                    // gives [3, 8]. No ids at all empties the list.
                    existing.PlayerIds.AddRange((change.Uids ?? []).Where(id => id > 0).Distinct());
                }
                else
                {
                    // A missing, zero or negative id is refused.
                    if (change.Uid is not > 0)
                    {
                        return $"{change.Uid} is not a player id.";
                    }
                    if (!existing.PlayerIds.Contains(change.Uid.Value))
                    {
                        existing.PlayerIds.Add(change.Uid.Value);
                    }
                }
                return null;

            case ShortlistChangeKind.Remove:
                // A missing list, no id, or an id not on the list: nothing happens and nothing is
                // reported.
                if (existing is not null && change.Uid is { } removed)
                {
                    existing.PlayerIds.Remove(removed);
                }
                return null;
        }

        // Reached only by a kind the switch has no case for.
        return $"A change the PC does not know ({change.Kind}) was skipped.";
    }

    /// <summary>The list already there with this name, compared by <see cref="Names"/>, or null.</summary>
    public static WorkingShortlist? Find(IEnumerable<WorkingShortlist> lists, string name)
        => lists.FirstOrDefault(l => Names.Equals(l.Name, name));

    /// <summary>
    /// A name that is empty once trimmed is refused before the caller's check, which returns a
    /// reason or null.
    /// </summary>
    private static string? Invalid(string name, Func<string, string?>? validateName)
        => name.Length == 0 ? "a list needs a name" : validateName?.Invoke(name);
}
