using FMDatabase.Save;
using FMDatabaseTests;
using FMPlayerDb;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Shortlists;

namespace Program.Tests.FMPlayerDb;

/// <summary>
/// FMPlayerDb's shortlist jobs: a save's own lists edited in place, and the phone's shortlists kept
/// in the catalog per career.
/// </summary>
public sealed class SaveShortlistsTests
{
    private static readonly string List = TestSave.OriginalListName;
    private static readonly uint Player = TestSave.Players[2].Uid;

    /// <summary>A test save, with the decompressed-save cache folder the career import leaves behind.</summary>
    private static string Save(Scratch scratch)
    {
        // Its own name: the cache is kept per save name.
        var path = TestSave.Write(scratch[Guid.NewGuid().ToString("N") + ".fm"]);
        Directory.CreateDirectory(Path.GetDirectoryName(SaveGameLoadService.SaveCachePath(path))!);
        return path;
    }

    [Fact]
    public void AddsThenRemovesAShortlistEntryInTheSave()
    {
        using var scratch = new Scratch();
        var path = Save(scratch);

        var shortlists = new SaveShortlists(path);
        var added = shortlists.Add(List, Player);
        Assert.Equal(ShortlistChange.Added, added.Outcome);
        Assert.True(File.Exists(shortlists.LastBackupPath));
        // A fresh reader of the written file, so nothing is answered from memory.
        Assert.Equal([Player], new SaveShortlists(path).PlayerIds(List));

        Assert.Equal(ShortlistChange.Removed, shortlists.Remove(List, Player).Outcome);
        Assert.Empty(new SaveShortlists(path).PlayerIds(List));
        Assert.Empty(Assert.Single(SaveShortlistReader.Read(path).Lists).Members);
    }

    [Fact]
    public void EditsThatChangeNothingLeaveTheSaveAsItWas()
    {
        using var scratch = new Scratch();
        var path = Save(scratch);
        var original = File.ReadAllBytes(path);
        var shortlists = new SaveShortlists(path);

        // A uid the save has no person for is refused, not written onto somebody else's row.
        var unknown = shortlists.Add(List, 4_242_424);
        Assert.Equal(ShortlistChange.Error, unknown.Outcome);
        Assert.Contains("4242424", unknown.Error);
        // Removing from a list the save does not have creates nothing.
        Assert.Equal(ShortlistChange.NotFound, shortlists.Remove("Not there", Player).Outcome);
        Assert.Equal(ShortlistChange.NotFound, shortlists.Remove(List, Player).Outcome);

        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public void AddingToAListTheSaveDoesNotHaveCreatesIt()
    {
        using var scratch = new Scratch();
        var path = Save(scratch);
        var shortlists = new SaveShortlists(path);

        Assert.Equal(ShortlistChange.Added, shortlists.Add("  Targets ", Player).Outcome);
        Assert.Equal(ShortlistChange.AlreadyPresent, shortlists.Add("Targets", Player).Outcome);

        var lists = new SaveShortlists(path).List();
        Assert.Equal([List, "Targets"], lists.Select(l => l.Name));
        Assert.Equal<int?>([0, 1], lists.Select(l => l.PlayerCount));
    }

    [Fact]
    public void KeepsEachCareersPhoneShortlistsApart()
    {
        using var scratch = new Scratch();
        var inbox = new PocketShortlistInbox(new ShortlistCatalog(scratch["catalog"], "tests"), scratch["links.json"]);

        var reply = inbox.Apply(new PocketShortlistSyncRequest("career-a", "Club A",
        [
            new ShortlistChangeDto(ShortlistChangeKind.Create, "Targets"),
            new ShortlistChangeDto(ShortlistChangeKind.Add, "Targets", Uid: Player),
        ]));

        Assert.Empty(reply.Notes);
        var list = Assert.Single(reply.Lists);
        Assert.Equal([(long)Player], list.PlayerIds);
        // Read back from the catalog and the link file, not from the reply.
        var again = new PocketShortlistInbox(new ShortlistCatalog(scratch["catalog"], "tests"), scratch["links.json"]);
        Assert.Equal([(long)Player], Assert.Single(again.Read("career-a").Lists).PlayerIds);
        Assert.Empty(again.Read("career-b").Lists);
    }
}
