/*
 * Runs the FMDatabase save jobs on small saves built by TestSave. It covers reading the header and
 * section directory, reading person records from a decompressed copy, and writing the unsackable
 * flag, a shortlist and a player swap. It also checks that an unreadable shortlist is not renamed,
 * and reads club money from a hand-built club record. Each job writes to a new path under Scratch,
 * so its result can be reopened and checked or written again.
 */
using System.Buffers.Binary;
using FMDatabase;
using FMDatabase.Save;

namespace FMDatabaseTests;

/// <summary>The save jobs of FMDatabase, run on small saves built by <see cref="TestSave"/>.</summary>
public sealed class SaveJobsTests
{
    [Fact]
    public void ReadsTheHeaderAndTheSections()
    {
        using var scratch = new Scratch();
        var path = TestSave.Write(scratch["career.fm"]);

        // The header gives the game date, the build, career id 424242 and a single human manager
        // at ClubA.
        var header = SaveHeaderReader.Read(path);
        Assert.Equal(TestSave.GameDate, header.GameDate);
        Assert.Equal(TestSave.Build, header.Build);
        Assert.Equal(424242u, header.CareerId);
        var human = Assert.Single(header.Humans);
        Assert.Equal((TestSave.Manager, TestSave.ClubA), (human.Manager, human.ClubId));

        // Directory entries are the section names with a .dat suffix, in TestSave's order.
        var directory = SaveSectionWriter.ParseDirectory(SaveSectionWriter.ReadDirectoryBlob(path));
        Assert.Equal(TestSave.Sections().Select(s => s.Name + ".dat"), directory.Entries.Select(e => e.Name));
        var image = SaveContainer.Open(path);
        Assert.Equal(TestSave.Sections().Single(s => s.Name == "humans").Payload, SaveContainer.ReadEntry(image, "humans"));
    }

    [Fact]
    public void ReadsThePeopleOfTheDecompressedSave()
    {
        using var scratch = new Scratch();
        var path = TestSave.Write(scratch["career.fm"]);

        // DecompressedSave.Open writes the decompressed save to career.bin; records are then read
        // with the person layout for TestSave's build.
        using var save = DecompressedSave.Open(path, scratch["career.bin"]);
        var people = LiveRecordReader.Read(save.File, save.Index, PersonRecordLayout.ForSave(TestSave.Build)).ToList();

        Assert.Equal(TestSave.Players.Select(p => (uint?)p.Uid), people.Select(p => p.Uid));
        Assert.Equal(TestSave.Players.Select(p => (p.Ca, p.Pa)), people.Select(p => (p.CurrentAbility, p.PotentialAbility)));
        // The four players read back with heights 175 to 178, and each has 20 at index 2 of their
        // positions.
        Assert.Equal([175, 176, 177, 178], people.Select(p => p.HeightCm));
        Assert.All(people, p => Assert.Equal(20, p.Positions[2]));
    }

    [Fact]
    public void WritesUnsackableAndReadsItBack()
    {
        using var scratch = new Scratch();
        var path = TestSave.Write(scratch["career.fm"]);
        Assert.False(SaveUnsackable.Read(path, scratch["work"]).IsUnsackable);

        // Write reports the flag before and after, and the new file reads back as unsackable for
        // manager 5,000,000.
        var written = SaveUnsackable.Write(path, true, scratch["work"], scratch["unsackable.fm"]);

        Assert.Equal((false, true), (written.Before, written.After));
        var now = SaveUnsackable.Read(scratch["unsackable.fm"], scratch["work"]);
        Assert.True(now.IsUnsackable);
        Assert.Equal(5_000_000u, now.ManagerUid);
    }

    [Fact]
    public void WritesAShortlistThenWritesTheSameSaveAgain()
    {
        using var scratch = new Scratch();
        var path = TestSave.Write(scratch["career.fm"]);
        var image = SaveContainer.Open(path);
        var document = SaveShortlistReader.Read(image);
        var list = Assert.Single(document.Lists);
        list.Name = new string('A', TestSave.OriginalListName.Length);

        // Same length: the section is recompressed in place, padded with a skippable frame.
        var how = SaveShortlistReader.Write(image, document, scratch["shortlist.fm"]);
        Assert.StartsWith("same-length write", how);
        Assert.Equal(list.Name, Assert.Single(SaveShortlistReader.Read(scratch["shortlist.fm"]).Lists).Name);

        // A second write on the written save goes through the section rewriter.
        SaveUnsackable.Write(scratch["shortlist.fm"], true, scratch["work"], scratch["both.fm"]);

        // Both edits survive: the flag from the second write and the list name from the first.
        Assert.True(SaveUnsackable.Read(scratch["both.fm"], scratch["work"]).IsUnsackable);
        Assert.Equal(list.Name, Assert.Single(SaveShortlistReader.Read(scratch["both.fm"]).Lists).Name);
    }

    [Fact]
    public void AppliesAPlayerSwap()
    {
        using var scratch = new Scratch();
        var path = TestSave.Write(scratch["career.fm"]);
        // Players 0 and 2 are swapped, and player 1 is left alone for comparison.
        var (a, b) = (TestSave.Players[0], TestSave.Players[2]);

        var written = SavePlayerSwap.Write(path, [new PlayerSwapPair(a.Uid, b.Uid)], scratch["work"], scratch["swapped.fm"]);

        // Swapping one pair reports two checks.
        Assert.Equal(2, written.Checks.Count);
        using var save = DecompressedSave.Open(scratch["swapped.fm"], scratch["swapped.bin"]);
        var people = LiveRecordReader.Read(save.File, save.Index).ToDictionary(p => p.Uid!.Value);
        // The team key at TeamKeyOffset in each person record is exchanged: a now holds TeamB, b
        // holds TeamA, and player 1 still holds TeamA.
        Assert.Equal(TestSave.TeamB, save.File.U32(people[a.Uid].Offset + SavePlayerSwap.TeamKeyOffset));
        Assert.Equal(TestSave.TeamA, save.File.U32(people[b.Uid].Offset + SavePlayerSwap.TeamKeyOffset));
        Assert.Equal(TestSave.TeamA, save.File.U32(people[TestSave.Players[1].Uid].Offset + SavePlayerSwap.TeamKeyOffset));
    }

    [Fact]
    public void AShortlistThatCannotBeReadIsNotRenamedAway()
    {
        using var scratch = new Scratch();
        // A three-byte file is not a readable shortlist.
        File.WriteAllBytes(scratch["Targets.fmf"], [1, 2, 3]);
        var catalog = new ShortlistCatalog(scratch.Folder, "tests");

        // Rename returns a non-null result here, while the file keeps its bytes and no Strikers
        // list appears.
        Assert.NotNull(catalog.Rename("Targets", "Strikers"));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(scratch["Targets.fmf"]));
        Assert.False(catalog.Exists("Strikers"));
    }

    [Fact]
    public void ReadsTheBudgetsOfTheFirstClubRecord()
    {
        // One club record: the head (a counter around the unset run, the season and "us" strings),
        // its detail block with the transfer budget at +5, the landmark with the balance 8 bytes
        // before it, and the identity row after it.
        var d = new byte[4096];
        // Writes a little-endian 32-bit value at a byte offset.
        void Put(int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(at), v);
        const int unset = 83, detail = 128, landmark = 168;
        // With unset at 83, ones go at 79, 87 and 91 around a -1 at 83; a length of 4 at 105
        // precedes the four-byte string at 109, and a length of 2 at 113 precedes us at 117.
        foreach (var at in new[] { unset - 4, unset + 4, unset + 8 }) Put(at, 1);
        Put(unset, -1);
        Put(unset + 22, 4);
        "2025"u8.CopyTo(d.AsSpan(unset + 26));
        Put(unset + 30, 2);
        "us"u8.CopyTo(d.AsSpan(unset + 34));
        // The detail block starts at 128 with a 1 and holds the transfer budget of 5,000,000 at
        // 133.
        d[detail] = 1;
        Put(detail + 5, 5_000_000);
        // The balance of 1,234,567 sits at 160, 8 bytes before the landmark at 168.
        Put(landmark - 8, 1_234_567);
        // Three 4-byte groups fill 168, 172 and 176, followed by a 3 at 180 and ClubA twice, at
        // 184 and 188.
        for (var k = 0; k < 3; k++) (d[landmark + 4 * k], d[landmark + 4 * k + 2], d[landmark + 4 * k + 3]) = (1, 108, 7);
        Put(landmark + 12, 3);
        Put(landmark + 16, (int)TestSave.ClubA);
        Put(landmark + 20, (int)TestSave.ClubA);
        // MappedFile.InMemory wraps the 4096 bytes under a name so the reader sees them as a file.
        using var save = MappedFile.InMemory("club records", d.Length, s => s.Write(d));

        // The reader is asked only for ClubA and returns its results keyed by club id.
        var club = SaveClubStateReader.Read(save, new HashSet<uint> { TestSave.ClubA })[TestSave.ClubA];

        // TransferBudgetAt reports 128, the start of the detail block, not 133, where the budget
        // value sits.
        Assert.Equal((1_234_567L, (long?)5_000_000, (long?)detail), (club.BalanceGbp, club.TransferBudgetGbp, club.TransferBudgetAt));
    }
}
