/*
 * Checks that SaveBackup.Copy prunes its folder to the five newest copies while keeping the copy
 * it just made, even when that copy is the oldest.
 */
using IxreVia.Contracts.Import;

namespace Program.Tests.Contracts;

public class SaveBackupTests
{
    [Fact]
    public void Copies_rotate_keeping_the_five_newest_and_the_one_just_made()
    {
        var folder = TestFolders.Scratch();
        var save = Path.Combine(TestFolders.Scratch(), "career.fm");
        File.WriteAllText(save, "save");
        var start = new DateTime(2026, 1, 1, 12, 0, 0);

        // Seven copies one minute apart: the first two are pruned.
        var copies = Enumerable.Range(0, 7).Select(i => SaveBackup.Copy(save, start.AddMinutes(i), folder)).ToList();

        Assert.Equal(copies.Skip(2).Order(), Directory.GetFiles(folder).Order());
        Assert.All(copies.Skip(2), copy => Assert.Equal("save", File.ReadAllText(copy)));

        // A copy stamped before all the others is still kept, beside the five newest.
        var early = SaveBackup.Copy(save, start.AddDays(-1), folder);
        Assert.Equal(copies.Skip(2).Append(early).Order(), Directory.GetFiles(folder).Order());
    }
}
