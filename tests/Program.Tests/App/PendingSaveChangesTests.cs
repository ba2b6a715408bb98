/*
 * Checks that queued shortlist changes for an open career are written to a per-career JSON file,
 * read back by a fresh instance over the same database, and discarded part by part until the file
 * is deleted. They also check three cases that leave nothing pending: changes queued under another
 * career id, a database service with no open save, and an empty staff change or unparseable file.
 * In these cases nothing is counted and Changed is not raised.
 */
using FMDbApp.Services;
using IxreVia.Contracts.Instructions;

namespace Program.Tests.App;

public class PendingSaveChangesTests
{
    [Fact]
    public void Queued_shortlist_changes_are_kept_on_disk_for_the_career_and_discarding_them_all_leaves_no_file()
    {
        var id = AppCareer.NewId();
        using var database = AppCareer.Open(id);
        // The expected path is built here from the career id, so the File.Exists checks watch
        // persistence from outside the class.
        var file = Path.Combine(PendingSaveChanges.Folder, $"career_{id}.json");
        var pending = new PendingSaveChanges(database);
        var add = new ShortlistChangeDto(ShortlistChangeKind.Add, "Strikers", Uid: 7);

        pending.QueuePlayerChange(add);
        pending.QueueStaff([11], []);

        // Count is 2 after one player change and one staff change, and it drops by one with each
        // discarded part below.
        Assert.Equal(2, pending.Count);
        Assert.True(File.Exists(file));

        // A later run of the app reads them back from the file.
        var reopened = new PendingSaveChanges(database);
        var held = reopened.Shortlists();
        Assert.Equal([add], held.Players);
        Assert.Equal([11L], held.StaffAdded);
        Assert.Equal(["Player shortlists", "Staff shortlist"], reopened.Describe().Select(g => g.Title));

        var discarded = new List<PendingSavePart>();
        // The list records each part in the order the Discarded event reports it.
        reopened.Discarded += discarded.Add;
        reopened.Discard(PendingSavePart.PlayerShortlists);
        Assert.Equal(1, reopened.Count);
        // The file stays while any part is still pending, and it is deleted only when the count
        // reaches zero.
        Assert.True(File.Exists(file));

        reopened.Discard(PendingSavePart.StaffShortlist);
        Assert.Equal(0, reopened.Count);
        Assert.False(File.Exists(file));
        Assert.Equal([PendingSavePart.PlayerShortlists, PendingSavePart.StaffShortlist], discarded);
    }

    [Fact]
    public void Changes_belong_to_their_career_and_nothing_is_queued_without_an_open_save()
    {
        using var first = AppCareer.Open(AppCareer.NewId());
        new PendingSaveChanges(first).QueueStaff([5], [6]);

        using var second = AppCareer.Open(AppCareer.NewId());
        // The second career has its own id and so its own file, and it sees none of the first
        // career's changes.
        Assert.Equal(0, new PendingSaveChanges(second).Count);

        // A service that was never opened has no career to key a file on, so queuing is ignored
        // and no event fires.
        var closed = new PendingSaveChanges(new PlayerDatabaseService());
        var changed = false;
        closed.Changed += () => changed = true;
        closed.QueueStaff([5], []);
        Assert.Equal(0, closed.Count);
        Assert.False(changed);
    }

    [Fact]
    public void An_empty_staff_change_and_an_unreadable_file_are_both_nothing_pending()
    {
        var id = AppCareer.NewId();
        using var database = AppCareer.Open(id);
        Directory.CreateDirectory(PendingSaveChanges.Folder);
        // Invalid JSON sits where the career's file belongs, and the constructor is expected to
        // treat it as empty rather than throw.
        File.WriteAllText(Path.Combine(PendingSaveChanges.Folder, $"career_{id}.json"), "{ not json");

        var pending = new PendingSaveChanges(database);
        var raised = 0;
        pending.Changed += () => raised++;
        pending.QueueStaff([], []);

        Assert.Equal(0, pending.Count);
        Assert.Equal(0, raised);
    }
}
