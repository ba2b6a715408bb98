using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxreVia.Application.Faces;
using IxreVia.Contracts.Desktop;
using FMPlugin.Contracts;
using FMPlayerDb;
using FMReader.Models;
using FMTools.Player;
using SkiaSharp;

namespace FMDbApp.Services.Pass;

/// <summary>
/// How the 3D face travels. The client describes the holder's appearance, already resolved,
/// and the Mac returns the image, which is turned into PNG bytes here.
/// </summary>
public sealed class RemoteFacePortraits
{
    private readonly BackroomClient _client;
    private readonly EntitlementService _entitlements;
    private readonly PlayerDatabaseService _database;
    private readonly FaceCacheStore _store;
    private readonly Func<FoundPlayer, LegendLook?>? _legendFor;
    /// <summary>
    /// The in-memory cache holds at most this many PNGs. Older ones are still on disk.
    /// </summary>
    private const int MaxCachedFaces = 64;
    private readonly object _memoryGate = new();
    private readonly Dictionary<string, byte[]> _memory = new();
    private readonly Queue<string> _memoryOrder = new();
    /// <summary>
    /// Keys queued by PrefetchAsync or DrawIntakeAsync and not yet finished. Guarded by locking the
    /// set itself.
    /// </summary>
    private readonly HashSet<string> _inFlight = new();

    public RemoteFacePortraits(BackroomClient client, EntitlementService entitlements,
        PlayerDatabaseService database, FaceCacheStore store,
        Func<FoundPlayer, LegendLook?>? legendFor = null)
    {
        _client = client;
        _entitlements = entitlements;
        _database = database;
        _store = store;
        _legendFor = legendFor;
    }

    /// <summary>
    /// The cache root, so the settings page can reach the same files its preview widget reads.
    /// </summary>
    public static string CacheRoot => FaceCacheShared.Root;

    /// <summary>
    /// Whether this side may draw faces across the whole app — the membership says it whole.
    /// </summary>
    public bool CanDrawAny => _entitlements.Has("faces");

    /// <summary>
    /// Whether one could be drawn on intake at all — the user is signed in.
    /// </summary>
    public bool CanDrawIntake => _entitlements.IsSignedIn;

    /// <summary>
    /// The visible changes of this player's look, at <paramref name="age"/> when one is given.
    /// Empty where looks can't be changed or there is no look to resolve.
    /// </summary>
    public IReadOnlyList<LookChange> LookChangesFor(FoundPlayer? player, int? age = null)
    {
        if (player == null || !FaceCacheShared.ChangingLooks())
        {
            return Array.Empty<LookChange>();
        }
        // A null or non-positive age keeps the player as he is now.
        var at = age > 0 ? player.AtAge(age.Value) : player;
        var look = PlayerFaceGenerationRequestFactory.ResolveForFace(at, _legendFor?.Invoke(player));
        if (look == null)
        {
            return Array.Empty<LookChange>();
        }
        return [.. LookChanges.For(look).Where(c => c.IsVisible)];
    }

    /// <summary>
    /// One player's face.
    /// <para>
    /// <paramref name="purpose"/> is what filed this draw: <c>import</c>/<c>scouting</c>/
    /// <c>intake</c>, or <c>any</c>.
    /// </para>
    /// </summary>
    public Task<byte[]?> PortraitAsync(FoundPlayer? player,
        CancellationToken cancellationToken = default)
        => PortraitAsync(player, "any", cancellationToken);

    public async Task<byte[]?> PortraitAsync(FoundPlayer? player, string purpose,
        CancellationToken cancellationToken = default)
    {
        if (player == null)
        {
            return null;
        }
        var results = await PortraitsAsync(new[] { player }, purpose, cancellationToken);
        // PortraitsAsync returns one entry per input in the same order, so index 0 is this
        // player's.
        return results[0];
    }

    /// <summary>
    /// His face as he was at <paramref name="age"/>. An age of zero or below gives no face.
    /// </summary>
    public async Task<byte[]?> PortraitAtAgeAsync(FoundPlayer? player, int age,
        CancellationToken cancellationToken = default)
    {
        if (player == null || age <= 0)
        {
            return null;
        }
        var wire = Appearance(player.AtAge(age));
        if (wire == null)
        {
            return null;
        }
        var key = Key(wire);
        // The cache is checked before the membership, so a user who may not draw still gets faces
        // kept earlier.
        var kept = await KeptAsync(wire.Uid, key, cancellationToken);
        if (kept != null)
        {
            return kept;
        }
        if (!CanDrawAny)
        {
            return null;
        }
        // Original 0 points into the single-slot results array below.
        var face = new List<(int Original, FaceAppearanceWire Wire, string Key)> { (0, wire, key) };
        var results = new byte[1][];
        // An aged face is never an intake face, so it is not filed for the game.
        await DrawAsync(face, "any", false, results, cancellationToken);
        return results[0];
    }

    /// <summary>
    /// His faces, in the same order, with <c>null</c> where there's none to be had.
    /// <para>
    /// The appearance is built from what <b>this</b> computer knows about him, so the Mac never
    /// needs his visual data.
    /// </para>
    /// </summary>
    public async Task<IReadOnlyList<byte[]?>> PortraitsAsync(IReadOnlyList<FoundPlayer> players,
        string purpose, CancellationToken cancellationToken = default)
    {
        var results = new byte[players.Count][];
        var wanted = new List<(int Original, FaceAppearanceWire Wire, string Key)>();
        for (var i = 0; i < players.Count; i++)
        {
            var wire = Appearance(players[i]);
            if (wire == null) continue;
            var key = Key(wire);
            var kept = await KeptAsync(wire.Uid, key, cancellationToken);
            if (kept != null) { results[i] = kept; continue; }
            wanted.Add((i, wire, key));
        }
        // Ordinal and case-sensitive, so only exactly "intake" marks faces for the game's folder.
        var priority = string.Equals(purpose, "intake", StringComparison.Ordinal);
        if (wanted.Count > 0 && CanDrawAny)
        {
            await DrawAsync(wanted, purpose, priority, results, cancellationToken);
        }
        // Anything still missing, because drawing isn't allowed or a call failed, falls back to
        // the latest kept face for that uid and holder. Players with no appearance stay null.
        foreach (var (original, wire, _) in wanted)
        {
            results[original] ??= await Task.Run(
                () => _store.Latest(wire.Uid, wire.Holder), cancellationToken);
        }
        return results;
    }

    /// <summary>
    /// The draw requests, sent in chunks of up to 30 faces, the replies filed under <b>their</b> keys.
    /// A failed call ends the drawing; what was kept so far stays.
    /// </summary>
    private async Task DrawAsync(
        List<(int Original, FaceAppearanceWire Wire, string Key)> wanted,
        string purpose, bool intake, byte[][] results,
        CancellationToken cancellationToken)
    {
        var (careerKey, season) = CareerAndSeason();
        foreach (var chunk in wanted.Chunk(30))
        {
            FaceDrawResponse response;
            try
            {
                response = await _client.DrawFacesAsync(new FaceDrawRequest(
                    careerKey, season, purpose, chunk.Select(c => c.Wire).ToList()), cancellationToken);
            }
            catch (BackroomCallException)
            {
                // Earlier chunks' faces are already in results and kept; later chunks are never
                // sent.
                return;
            }
            NoteModel(response.ModelId);
            // Replies are paired with requests by position. A short reply leaves the rest null,
            // and extra entries are ignored.
            for (var i = 0; i < chunk.Length && i < response.Faces.Count; i++)
            {
                var image = response.Faces[i].Image;
                if (image == null) continue;
                var png = ToPng(image);
                await KeepAsync(chunk[i].Wire.Uid, chunk[i].Key, png, intake, cancellationToken);
                results[chunk[i].Original] = png;
            }
        }
    }

    /// <summary>
    /// Draws the faces not kept yet ahead of time: a small set directly, a larger one as queued
    /// jobs of up to 1000 faces. Returns how many faces were kept.
    /// </summary>
    public async Task<int> PrefetchAsync(IReadOnlyList<FoundPlayer> players,
        CancellationToken cancellationToken = default)
    {
        if (!CanDrawAny)
        {
            return 0;
        }
        var wanted = new List<(FoundPlayer Player, FaceAppearanceWire Wire, string Key)>();
        foreach (var player in players)
        {
            var wire = Appearance(player);
            if (wire == null) continue;
            var key = Key(wire);
            if (_store.Has(wire.Uid, key)) continue;
            lock (_inFlight)
            {
                // Add returns false when another prefetch or intake call already holds this key,
                // so the same face is never queued twice at once.
                if (!_inFlight.Add(key)) continue;
            }
            wanted.Add((player, wire, key));
        }
        if (wanted.Count == 0)
        {
            return 0;
        }
        try
        {
            // A set of up to 30 fits in one direct draw chunk. PortraitsAsync resolves each
            // appearance again and rechecks memory and disk.
            if (wanted.Count <= 30)
            {
                var faces = await PortraitsAsync([.. wanted.Select(face => face.Player)], "any", cancellationToken);
                return faces.Count(face => face != null);
            }
            var kept = 0;
            var (careerKey, season) = CareerAndSeason();
            // For example, 2,500 faces become jobs of 1000, 1000 and 500, run one after another.
            foreach (var chunk in wanted.Chunk(1000))
            {
                kept += await CollectJobAsync(careerKey, season,
                    chunk.Select(face => (face.Wire, face.Key)).ToArray(), cancellationToken);
            }
            return kept;
        }
        catch (BackroomCallException)
        {
            return 0;
        }
        finally
        {
            // Keys are released on success, failure and cancellation alike; otherwise they would
            // be skipped until restart.
            lock (_inFlight)
            {
                foreach (var face in wanted)
                {
                    _inFlight.Remove(face.Key);
                }
            }
        }
    }

    /// <summary>
    /// Draws up to 25 intake faces as one priority job, for a user who may not draw otherwise.
    /// <paramref name="onFace"/> gets the player's index in <paramref name="players"/> and his PNG
    /// as each face is kept. Returns how many faces were kept.
    /// </summary>
    public async Task<int> DrawIntakeAsync(IReadOnlyList<FoundPlayer> players,
        Action<int, byte[]> onFace, CancellationToken cancellationToken = default)
    {
        // Only for signed-in users who may not draw otherwise; members go through PrefetchAsync.
        if (CanDrawAny || !CanDrawIntake)
        {
            return 0;
        }
        var wanted = new List<(int Index, FaceAppearanceWire Wire, string Key)>();
        // The cap counts only faces actually queued. Players with no look, already on disk or in
        // flight don't use up the 25.
        for (var i = 0; i < players.Count && wanted.Count < 25; i++)
        {
            var wire = Appearance(players[i]);
            if (wire == null) continue;
            var key = Key(wire);
            if (_store.Has(wire.Uid, key)) continue;
            lock (_inFlight)
            {
                if (!_inFlight.Add(key)) continue;
            }
            wanted.Add((i, wire, key));
        }
        if (wanted.Count == 0)
        {
            return 0;
        }
        try
        {
            var (careerKey, season) = CareerAndSeason();
            // For a uid that appears twice, the callback reports the first index.
            var indexByUid = wanted.GroupBy(face => face.Wire.Uid).ToDictionary(g => g.Key, g => g.First().Index);
            return await CollectJobAsync(careerKey, season,
                wanted.Select(face => (face.Wire, face.Key)).ToArray(), cancellationToken,
                "intake", true, (uid, png) =>
                {
                    if (indexByUid.TryGetValue(uid, out var index))
                    {
                        onFace(index, png);
                    }
                });
        }
        catch (BackroomCallException)
        {
            return 0;
        }
        finally
        {
            lock (_inFlight)
            {
                foreach (var face in wanted)
                {
                    _inFlight.Remove(face.Key);
                }
            }
        }
    }

    /// <summary>
    /// Queues faces on the Mac and keeps the PNGs as their bundles come in, until the job is
    /// done or failed, or patience runs out.
    /// <para>
    /// <paramref name="purpose"/> is what filed the job. <paramref name="priority"/> marks the
    /// kept faces as intake faces, which are also filed for the game.
    /// </para>
    /// <para>
    /// <paramref name="onFace"/> fires the instant a bundle's faces are kept — never batched to
    /// the end of the job.
    /// </para>
    /// </summary>
    private async Task<int> CollectJobAsync(string careerKey, int season,
        (FaceAppearanceWire Wire, string Key)[] job, CancellationToken cancellationToken,
        string purpose = "any", bool priority = false, Action<string, byte[]>? onFace = null)
    {
        // Bundle faces come back by uid and are filed under the key worked out here. If two
        // entries share a uid, the first one's key wins.
        var keyByUid = job.GroupBy(face => face.Wire.Uid).ToDictionary(g => g.Key, g => g.First().Key);
        var accepted = await _client.QueueFacesAsync(new FaceJobRequest(
            careerKey, season, job.Select(face => face.Wire).ToList(), purpose), cancellationToken);
        var collected = new HashSet<int>();
        var kept = 0;
        // With a 3 s poll and 10 minutes of patience, a job gets at most about 200 polls before it
        // is left with whatever was kept.
        var giveUp = DateTimeOffset.UtcNow + JobPatience;
        while (DateTimeOffset.UtcNow < giveUp)
        {
            // The wait comes before the first poll; cancelling here throws rather than returning a
            // count.
            await Task.Delay(JobPoll, cancellationToken);
            var status = await _client.FaceJobAsync(accepted.JobId, cancellationToken);
            // Bundles are tracked by index, so each one is fetched once however many polls list
            // it.
            foreach (var link in status.Bundles.Where(link => !collected.Contains(link.Index)))
            {
                var bundle = await _client.FaceBundleAsync(link.Url, cancellationToken);
                collected.Add(link.Index);
                NoteModel(bundle.ModelId);
                foreach (var face in bundle.Faces)
                {
                    if (face.Image == null || !keyByUid.TryGetValue(face.Uid, out var key))
                    {
                        // A miss is left for the next run to retry.
                        continue;
                    }
                    var png = ToPng(face.Image);
                    await KeepAsync(face.Uid, key, png, priority, cancellationToken);
                    onFace?.Invoke(face.Uid, png);
                    kept++;
                }
            }
            // The state is checked only after this poll's bundles are collected, so bundles listed
            // alongside "done" are still kept.
            if (status.State is "done" or "failed") break;
        }
        return kept;
    }

    private FaceAppearanceWire? Appearance(FoundPlayer player)
    {
        var local = _legendFor?.Invoke(player);
        var look = PlayerFaceGenerationRequestFactory.ResolveForFace(player, local);
        if (look == null)
        {
            return null;
        }
        // Changes are applied before the wire is built, so they are part of the hashed appearance
        // and a changed look gets its own key.
        if (FaceCacheShared.ChangingLooks())
        {
            look = LookChanges.Apply(look);
        }
        return new FaceAppearanceWire(
            look.Uid, look.Age, look.EthnicityCode, look.SkinTone,
            look.HairColourCode, look.HairLengthCode, look.FacialHairLength,
            look.FacialHairColourCode, look.EyeColourCode, look.BodyTypeCode,
            look.Female, look.Holder);
    }

    private (string CareerKey, int Season) CareerAndSeason()
    {
        // A career id of 0 falls back to the save's name; an empty name becomes "unknown".
        var career = _database.SaveCareerId != 0 ? _database.SaveCareerId.ToString() : _database.SaveName;
        // For a first season row such as "2024/25" the season is 2024. A row shorter than four
        // characters or not starting with digits uses the current year.
        var first = _database.Seasons().FirstOrDefault();
        // The first season row is the save's start year.
        var season = first is { Length: >= 4 } && int.TryParse(first.AsSpan(0, 4), out var year)
            ? year
            : DateTime.Now.Year;
        return (string.IsNullOrEmpty(career) ? "unknown" : career, season);
    }

    /// <summary>
    /// What this appearance is called, on this machine and on the Mac both: a hash over
    /// the whole appearance, so an edited look is drawn again and a reverted one is served
    /// from the cache that was kept for his original.
    /// </summary>
    private static string Key(FaceAppearanceWire appearance)
    {
        var json = JsonSerializer.Serialize(appearance);
        // Only the first 32 hex characters (128 bits) of the SHA-256 are used. The hash covers the
        // serialized wire record, so adding, renaming or reordering its fields changes every key
        // and orphans every kept face.
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..32];
        return FaceCacheStore.KeyFor(appearance.Holder, key);
    }

    /// <summary>
    /// Memory is checked first under the lock. The disk read runs off the calling thread and its
    /// hit is promoted into memory.
    /// </summary>
    private async Task<byte[]?> KeptAsync(string uid, string key, CancellationToken ct)
    {
        lock (_memoryGate)
        {
            if (_memory.TryGetValue(key, out var memory))
            {
                return memory;
            }
        }
        var png = await Task.Run(() => _store.Read(uid, key), ct);
        if (png != null)
        {
            Remember(key, png);
        }
        return png;
    }

    private async Task KeepAsync(string uid, string key, byte[] png, bool priority,
        CancellationToken ct)
    {
        // Memory is updated before the disk write, so a lookup running at the same time finds the
        // face without waiting on the file.
        Remember(key, png);
        await Task.Run(() =>
        {
            _store.Keep(uid, key, png, priority);
            // The intake draw is the one that lands on FM's own file too, so the game
            // reaches it without FM ever connecting.
            if (priority)
            {
                FileForGame(uid, png);
            }
        }, ct);
    }

    /// <summary>
    /// Files the intake draw in FM's own faces folder, for the game to use; the cache stays ours.
    /// Best-effort: a missing or locked folder is skipped.
    /// </summary>
    private void FileForGame(string uid, byte[] png)
    {
        try
        {
            // An empty uid would give no usable file name, and without FM's user-data folder there
            // is nowhere to file it.
            if (uid.Length == 0 || !Directory.Exists(FmToolsFolders.FmUserDataFolder))
            {
                return;
            }
            FmCustomPlayerImages.EnsureFolderExists();
            var path = FmCustomPlayerImages.GetImagePath(uid);
            // Written to a side file and then moved over, so the game never reads a half-written
            // image.
            File.WriteAllBytes(path + ".tmp", png);
            File.Move(path + ".tmp", path, overwrite: true);
            _store.NoteGameFile(uid);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // FM's folder missing or locked — the cached original is still the safety net.
        }
    }

    private void NoteModel(string modelId)
    {
        // For users who may not draw, the model file is never written, so nothing is cleared from
        // here.
        if (!CanDrawAny)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(CacheRoot);
            var path = Path.Combine(CacheRoot, "model.txt");
            var previous = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (previous == modelId)
            {
                return;
            }
            // The generator changed: every PNG on disk — and anything here in memory — was
            // rendered by a model that renders differently now.
            if (previous.Length > 0)
            {
                _store.Clear();
                lock (_memoryGate)
                {
                    _memory.Clear();
                    _memoryOrder.Clear();
                }
            }
            // Written only after clearing. If clearing throws an IOException, the old id stays and
            // the next response tries the clear again.
            File.WriteAllText(path, modelId);
        }
        catch (IOException)
        {
        }
    }

    private void Remember(string key, byte[] png)
    {
        lock (_memoryGate)
        {
            // Eviction order is by first insertion. Re-storing or reading a key doesn't move it,
            // so this is FIFO, not least-recently-used.
            if (!_memory.ContainsKey(key))
            {
                _memoryOrder.Enqueue(key);
            }
            _memory[key] = png;
            // Drops the oldest entries until at most 64 remain.
            while (_memoryOrder.Count > MaxCachedFaces)
            {
                _memory.Remove(_memoryOrder.Dequeue());
            }
        }
    }

    /// <summary>
    /// The standard 8-byte PNG file signature.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature => new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Any image SkiaSharp can decode in, PNG out; a PNG is passed through as it is.
    /// </summary>
    public static byte[] ToPng(byte[] image)
    {
        // A PNG is returned as it is, without decoding it to check it.
        if (image.AsSpan().StartsWith(PngSignature))
        {
            return image;
        }
        using var codec = SKCodec.Create(new MemoryStream(image, writable: false))
            ?? throw new InvalidDataException("The face could not be read.");
        // Decoded to straight (unpremultiplied) RGBA at 4 bytes per pixel, so a 256×256 face needs
        // 262,144 bytes.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var pixels = new byte[info.BytesSize];
        // Pinned so the GC can't move the buffer while the native decoder writes into it.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var result = codec.GetPixels(info, handle.AddrOfPinnedObject());
            if (result != SKCodecResult.Success)
            {
                throw new InvalidDataException($"The face could not be decoded: {result}");
            }
        }
        finally
        {
            // Freed even when decoding fails, so the array is never left pinned.
            handle.Free();
        }
        return FmPng.EncodeRgba(pixels, info.Width, info.Height);
    }

    private static readonly TimeSpan JobPoll = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan JobPatience = TimeSpan.FromMinutes(10);
}
