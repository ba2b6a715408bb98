/*
 * Checks the face cache store, which keeps images under a cache root, mirrors them to the game's
 * per-uid file and trims to a byte limit read through a delegate. The tests expect priority faces
 * to survive trimming while the least recently used ordinary face goes, together with its game
 * copy. Game files with nothing cached go first, Clear leaves the game's copies, and keys carry a
 * holder number. A reopened store recovers entries and priority flags, and offline limits are
 * clamped.
 */
using IxreVia.Application.Faces;
using Program.Tests.Contracts;

namespace Program.Tests.Application;

public class FaceCacheStoreTests
{
    /// <summary>
    /// Only the length matters to the size totals, while the fill byte tells contents apart.
    /// </summary>
    private static byte[] Png(int length, byte fill) => Enumerable.Repeat(fill, length).ToArray();

    private static (FaceCacheStore Store, string Root, string Game) Store(Func<long> limit)
    {
        var folder = TestFolders.Scratch();
        var root = Path.Combine(folder, "cache");
        var game = Path.Combine(folder, "game");
        Directory.CreateDirectory(game);
        // The game copy of a uid is the file "<uid>.png" in the game folder.
        return (new FaceCacheStore(root, uid => Path.Combine(game, uid + ".png"), limit), root, game);
    }

    [Fact]
    public void KeepsFacesAndTrimsTheLeastRecentlyUsedOrdinaryOnesFirst()
    {
        var (store, root, game) = Store(() => 100);
        File.WriteAllBytes(Path.Combine(game, "2.png"), Png(10, 9));
        store.NoteGameFile("2");

        store.Keep("1", FaceCacheStore.KeyFor(0, "a"), Png(30, 1), priority: true);
        store.Keep("2", FaceCacheStore.KeyFor(0, "b"), Png(30, 2));
        Assert.Equal(Png(30, 2), File.ReadAllBytes(Path.Combine(game, "2.png"))); // the game's copy is refreshed
        // The noted game copy of uid 2 was overwritten at 30 bytes, so the total is 30 + 30 cached
        // + 30 copy = 90.
        Assert.Equal(90, store.TotalBytes);

        // 120 is over 100: trimmed to 95 by dropping uid 2, the older ordinary face, and his game copy with it.
        store.Keep("3", FaceCacheStore.KeyFor(4, "c"), Png(30, 3));
        Assert.False(store.Has("2", "b"));
        Assert.False(File.Exists(Path.Combine(game, "2.png")));
        Assert.True(store.Has("1", "a"));
        // KeyFor(4, "c") is "h4-c", so lookups use the holder-prefixed key.
        Assert.True(store.Has("3", "h4-c"));
        // What remains is the two cached faces, uid 1 and uid 3, at 30 bytes each; neither has a
        // game copy.
        Assert.Equal(60, store.TotalBytes);

        // A new store over the same folder finds what was kept, the intake priority included.
        var reopened = new FaceCacheStore(root, uid => Path.Combine(game, uid + ".png"), () => 100);
        Assert.Equal(Png(30, 3), reopened.Read("3", "h4-c"));
        Assert.Equal(Png(30, 3), reopened.Latest("3", holder: 4));
        // Uid 3 holds only a holder-4 entry, so a lookup for holder 0 finds nothing.
        Assert.Null(reopened.Latest("3", holder: 0));
        Assert.True(reopened.IsPriority("1"));
        Assert.False(reopened.IsPriority("3"));
    }

    [Fact]
    public void GameCopiesWithNothingCachedGoFirstAndClearKeepsTheGamesCopies()
    {
        long limit = 1000;
        var (store, _, game) = Store(() => limit);
        File.WriteAllBytes(Path.Combine(game, "7.png"), Png(25, 7));
        store.Keep("8", "x", Png(25, 8));
        File.WriteAllBytes(Path.Combine(game, "8.png"), Png(25, 8));
        store.NoteGameFile("8");
        // The total of 75 includes uid 7's 25-byte game file, which has nothing cached, as well as
        // uid 8's cached and game copies.
        Assert.Equal(75, store.TotalBytes);

        limit = 60;
        // The delegate is read again, so the new limit of 60 applies: dropping uid 7's file takes
        // 75 to 50, which is under 60, and uid 8 stays.
        store.Trim();

        Assert.False(File.Exists(Path.Combine(game, "7.png")));
        Assert.True(store.Has("8", "x"));
        Assert.Equal(50, store.TotalBytes);

        store.Clear();
        Assert.False(store.Has("8", "x"));
        Assert.True(File.Exists(Path.Combine(game, "8.png")));
        // Only the game's 25-byte copy is left in the total.
        Assert.Equal(25, store.TotalBytes);
    }

    [Fact]
    public void KeysCarryTheirHolderAndTheOfflineLimitIsClamped()
    {
        // The "h{holder}-" prefix is added only for a nonzero holder, and HolderOf yields 0 when
        // no plain digits follow "h".
        Assert.Equal("h7-ab", FaceCacheStore.KeyFor(7, "ab"));
        Assert.Equal("ab", FaceCacheStore.KeyFor(0, "ab"));
        Assert.Equal(7, FaceCacheStore.HolderOf("h7-ab"));
        Assert.Equal(0, FaceCacheStore.HolderOf("h-ab"));
        Assert.Equal(0, FaceCacheStore.HolderOf("h+7-ab"));

        // With offline off, the rolling limit applies whatever the number; with it on, the number
        // counts 1 << 30 byte units, and 9 is held to 5.
        Assert.Equal(FaceCacheStore.RollingLimitBytes, new FaceCacheShared.Settings(false, 3).LimitBytes);
        Assert.Equal(3L << 30, new FaceCacheShared.Settings(true, 3).LimitBytes);
        Assert.Equal(5L << 30, new FaceCacheShared.Settings(true, 9).LimitBytes);
    }
}
