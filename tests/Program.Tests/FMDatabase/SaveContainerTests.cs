/*
 * Tests the container rules behind save writes, using saves built by TestSave in a disposable
 * Scratch folder. VerifyContainer flags a section whose recorded offset is shifted, and ApplyEdits
 * refuses such a file without writing output. A section recompressed shorter is padded back to its
 * old length. A grown section pushes later sections along, and they still read back unchanged.
 */
using FMDatabase.Save;
using FMPlugin.Contracts;

namespace FMDatabaseTests;

/// <summary>The container rules the save writes rest on.</summary>
public sealed class SaveContainerTests
{
    [Fact]
    public void ABuiltSaveIsSoundAndAMisplacedSectionIsNot()
    {
        using var scratch = new Scratch();
        // TestSave.Write builds a sound save; shiftOffsetOf builds one whose game_db entry is
        // misplaced.
        Assert.True(SaveSectionWriter.VerifyContainer(TestSave.Write(scratch["sound.fm"])).Sound);

        var broken = TestSave.Write(scratch["broken.fm"], shiftOffsetOf: "game_db");

        var check = SaveSectionWriter.VerifyContainer(broken);
        Assert.False(check.Sound);
        Assert.Contains(check.Problems, p => p.StartsWith("game_db.dat: starts at"));
        // The broken container makes ApplyEdits throw, and no output file is left behind.
        Assert.Throws<InvalidDataException>(() => SaveSectionWriter.ApplyEdits(
            broken, scratch["out.fm"], SaveSectionWriter.GameDb, [new SaveByteEdit(0, [0], "test")], SaveWrite.SetUnsackable));
        Assert.False(File.Exists(scratch["out.fm"]));
    }

    [Fact]
    public void ASameLengthWriteLeavesOneGapAndASoundContainer()
    {
        using var scratch = new Scratch();
        var image = SaveContainer.Open(TestSave.Write(scratch["career.fm"]));
        // The list's name, made far more compressible, so the recompressed section falls short of
        // its old length and is padded.
        var shortlist = SaveContainer.ReadEntry(image, "scout_man");
        var name = System.Text.Encoding.ASCII.GetBytes(TestSave.OriginalListName);
        // Overwriting the list name with A bytes keeps the payload length but makes it compress
        // smaller.
        shortlist.AsSpan().Slice(shortlist.AsSpan().IndexOf(name), name.Length).Fill((byte)'A');

        SaveContainer.WriteEntry(image, "scout_man", shortlist, scratch["same.fm"], SaveWrite.Shortlists);

        // Layout splits the written file into its prefix, frames and gaps; the same-length write
        // leaves exactly one gap of 9 bytes, and a frame count above the sections plus one.
        var (prefix, frames, gaps) = SaveSectionWriter.Layout(scratch["same.fm"]);
        Assert.Equal(SaveSectionWriter.PrefixLength, prefix);
        Assert.Single(gaps);
        Assert.Equal(9, gaps[0].Length);
        Assert.True(SaveSectionWriter.VerifyContainer(scratch["same.fm"]).Sound);
        Assert.Equal(shortlist, SaveContainer.ReadEntry(SaveContainer.Open(scratch["same.fm"]), "scout_man"));
        Assert.True(frames.Count > TestSave.Sections().Count + 1, "the padding stands as a frame of its own");
    }

    [Fact]
    public void AGrownSectionMovesLaterSectionsAndThePointer()
    {
        using var scratch = new Scratch();
        var image = SaveContainer.Open(TestSave.Write(scratch["career.fm"]));
        // Appends 300 bytes counting 0 to 255 and then 0 to 43, so the humans section grows.
        var humans = SaveContainer.ReadEntry(image, "humans").Concat(new byte[300].Select((_, i) => (byte)i)).ToArray();

        SaveContainer.WriteEntry(image, "humans", humans, scratch["grown.fm"], SaveWrite.SetUnsackable);

        Assert.True(SaveSectionWriter.VerifyContainer(scratch["grown.fm"]).Sound);
        var grown = SaveContainer.Open(scratch["grown.fm"]);
        Assert.Equal(humans, SaveContainer.ReadEntry(grown, "humans"));
        // The scout_man section still reads back exactly as it was before the write.
        Assert.Equal(SaveContainer.ReadEntry(image, "scout_man"), SaveContainer.ReadEntry(grown, "scout_man"));
    }
}
