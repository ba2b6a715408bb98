/*
 * Checks that ShortlistChangeLog.Append folds a stream of shortlist changes into a shorter log.
 * ShortlistChangeApplier must give the same result from that log as from the raw stream. Apply
 * reports a refused change as a problem and still applies the rest of the batch.
 */
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Shortlists;

namespace Program.Tests.Contracts;

public class ShortlistChangeLogTests
{
    /// <summary>
    /// Every test starts from Targets holding 1 and 2 and Loans holding 9.
    /// </summary>
    private static List<WorkingShortlist> Lists() => [new("Targets", [1, 2]), new("Loans", [9])];

    /// <summary>
    /// Sorts lists by name and ids by value so two results compare as one string.
    /// </summary>
    private static string Describe(IEnumerable<WorkingShortlist> lists) =>
        string.Join(" | ", lists.OrderBy(l => l.Name, StringComparer.Ordinal).Select(l => l.Name + ":" + string.Join(",", l.PlayerIds.Order())));

    [Fact]
    public void The_merged_log_does_what_the_changes_did_one_by_one()
    {
        // Covers a duplicate add, a rename followed by changes under the new name, an add undone
        // by a remove, a rename there and back, a list created and deleted, and a Replace
        // containing a zero and a repeated id.
        ShortlistChangeDto[] changes =
        [
            new(ShortlistChangeKind.Create, "Youth"),
            new(ShortlistChangeKind.Add, "Youth", 7),
            new(ShortlistChangeKind.Add, "Youth", 7),
            new(ShortlistChangeKind.Rename, "Youth", NewName: "Prospects"),
            new(ShortlistChangeKind.Add, "Prospects", 8),
            new(ShortlistChangeKind.Remove, "Prospects", 7),
            new(ShortlistChangeKind.Add, "Targets", 3),
            new(ShortlistChangeKind.Remove, "Targets", 3),
            new(ShortlistChangeKind.Rename, "Targets", NewName: "Shortlist"),
            new(ShortlistChangeKind.Rename, "Shortlist", NewName: "Targets"),
            new(ShortlistChangeKind.Create, "Scrap"),
            new(ShortlistChangeKind.Add, "Scrap", 4),
            new(ShortlistChangeKind.Delete, "Scrap"),
            new(ShortlistChangeKind.Replace, "Loans", Uids: [5, 0, 5, 6]),
        ];

        var oneByOne = Lists();
        // An empty result from Apply means no change was refused.
        Assert.Empty(ShortlistChangeApplier.Apply(oneByOne, changes));

        var log = new List<ShortlistChangeDto>();
        foreach (var change in changes)
            ShortlistChangeLog.Append(log, change);
        var merged = Lists();
        Assert.Empty(ShortlistChangeApplier.Apply(merged, log));

        // Replace with 5, 0, 5, 6 leaves Loans holding 5 and 6: the zero and the repeated 5 are
        // dropped.
        Assert.Equal("Loans:5,6 | Prospects:8 | Targets:1,2", Describe(oneByOne));
        Assert.Equal(Describe(oneByOne), Describe(merged));
        // The created-then-deleted Scrap list and the there-and-back Targets rename leave nothing
        // in the merged log.
        Assert.DoesNotContain(log, c => c.Name == "Scrap" || c.Kind == ShortlistChangeKind.Rename && c.Name == "Targets");
        Assert.True(log.Count < changes.Length);
    }

    [Fact]
    public void A_rename_onto_another_list_is_refused_and_the_batch_carries_on()
    {
        var lists = Lists();
        // The rename to targets clashes with Targets despite the difference in case, so Loans
        // keeps its name and still receives 10.
        var problems = ShortlistChangeApplier.Apply(lists,
            [new(ShortlistChangeKind.Rename, "Loans", NewName: "targets"), new(ShortlistChangeKind.Add, "Loans", 10)]);

        Assert.Single(problems);
        Assert.Equal("Loans:9,10 | Targets:1,2", Describe(lists));
    }
}
