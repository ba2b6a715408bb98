/*
 * Keeps face PNGs in one folder, each named uid_key, or key alone when there is no uid, and also
 * tracks a separate per-uid game copy at the path gameFileFor gives. One byte total covers both.
 * All state sits behind one lock and is built lazily by Load on first use. PickUp then adds files
 * for a uid that reached the disk after that. Each write or noted game file trims when the total
 * passes the limit, down to 95% of it: game copies with no cached entry go first, then
 * non-priority entries, least recently used first. Priority comes from an in-memory club set and
 * an intake list that is saved to a text file.
 */
namespace IxreVia.Application.Faces;

using System.Globalization;

public sealed class FaceCacheStore(string root, Func<string, string> gameFileFor, Func<long> limitBytes)
{
    /// <summary>
    /// WrittenUtc picks the newest face for Latest, and UsedUtc orders the least-recently-used
    /// eviction.
    /// </summary>
    sealed class Entry(string uid, string key, long bytes, DateTime writtenUtc, DateTime usedUtc)
    {
        public string Uid { get; } = uid;
        public string Key { get; } = key;
        public long Bytes { get; set; } = bytes;
        public DateTime WrittenUtc { get; set; } = writtenUtc;
        public DateTime UsedUtc { get; set; } = usedUtc;
    }

    public const long RollingLimitBytes = 500L * 1024 * 1024;
    public const int MinOfflineGb = 1, MaxOfflineGb = 5, DefaultOfflineGb = 2;
    const double TrimTo = 0.95;
    const int MaxIntakePriority = 2000;
    const string IntakePriorityFile = "intake-priority.txt";

    readonly object _gate = new();
    /// <summary>
    /// Null until Load runs. It is keyed by Name(uid, key), which is also the file's stem.
    /// </summary>
    Dictionary<string, Entry>? _entries;
    Dictionary<string, List<Entry>> _byUid = new(StringComparer.Ordinal);
    Dictionary<string, long> _gameBytes = new(StringComparer.Ordinal);
    /// <summary>
    /// The sum of all cached entry sizes plus all tracked game copy sizes, compared against
    /// limitBytes().
    /// </summary>
    long _total;
    HashSet<string> _club = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept in insertion order with the oldest first and capped at MaxIntakePriority. _intakeSet
    /// mirrors it for lookups.
    /// </summary>
    List<string> _intake = [];
    HashSet<string> _intakeSet = new(StringComparer.Ordinal);
    // — lookup API —
    public long TotalBytes { get { lock (_gate) { Load(); return _total; } } }
    public long LimitBytes => limitBytes();

    public byte[]? Read(string uid, string key)
    {
        lock (_gate)
        {
            Load();
            // On a miss, this scans for files of this uid that reached the disk after Load, then
            // looks the name up again.
            if (!_entries!.ContainsKey(Name(uid, key))) PickUp(uid);
            return _entries.TryGetValue(Name(uid, key), out var entry) ? ReadEntry(entry) : null;
        }
    }

    public bool Has(string uid, string key)
    {
        lock (_gate) { Load(); if (!_entries!.ContainsKey(Name(uid, key))) PickUp(uid); return _entries.ContainsKey(Name(uid, key)); }
    }
    /// <summary>
    /// A holder of 0 or less gives the bare hash. Holder 3 with hash "ab" gives "h3-ab", and
    /// HolderOf turns that back into 3.
    /// </summary>
    public static string KeyFor(int holder, string hash) => holder <= 0 ? hash : $"h{holder}-{hash}";
    public static int HolderOf(string key)
    {
        if (key.Length > 2 && key[0] == 'h')
        {
            var dash = key.IndexOf('-');
            // dash > 1 requires at least one digit between 'h' and '-'. NumberStyles.None rejects
            // signs and spaces, so "hx-ab" or "h-1-ab" yield 0.
            if (dash > 1 && int.TryParse(key.AsSpan(1, dash - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var h)) return h;
        }
        return 0;
    }
    public byte[]? Latest(string uid, int holder = 0)
    {
        lock (_gate)
        {
            Load();
            PickUp(uid);
            // Takes the newest entry by WrittenUtc among this uid's keys whose holder matches. It
            // is null when there are none.
            var entry = _byUid.TryGetValue(uid, out var all) ? all.Where(e => HolderOf(e.Key) == holder).MaxBy(e => e.WrittenUtc) : null;
            return entry is null ? null : ReadEntry(entry);
        }
    }
    /// <summary>
    /// Deletes the game copy of each listed uid unless that uid's newest cached entry belongs to
    /// the given holder. It returns the number of uids chosen for deletion.
    /// </summary>
    public int DropOtherHoldersGameCopies(IReadOnlyDictionary<string, int> laterHolders)
    {
        ArgumentNullException.ThrowIfNull(laterHolders);
        List<string> ok;
        lock (_gate)
        {
            Load();
            ok = [];
            foreach (var (uid, later) in laterHolders)
            {
                if (!_gameBytes.ContainsKey(uid)) continue;
                var top = _byUid.TryGetValue(uid, out var all) ? all.MaxBy(e => e.WrittenUtc) : null;
                // A uid with no cached entries at all also counts as a mismatch, so its game copy
                // goes.
                if (top is null || HolderOf(top.Key) != later) ok.Add(uid);
            }
            foreach (var uid in ok) DeleteGameCopy(uid);
        }
        return ok.Count;
    }
    // — intake write path —
    public void Keep(string uid, string key, byte[] png, bool priority = false)
    {
        lock (_gate)
        {
            Load();
            Directory.CreateDirectory(root);
            var path = PathOf(Name(uid, key));
            try // through a file of its own and a move over, so readers never see half a photo
            {
                File.WriteAllBytes(path + ".tmp", png);
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (IOException) { return; } // can't write; just don't keep it

            var now = DateTime.UtcNow;
            if (_entries!.TryGetValue(Name(uid, key), out var existing))
            {
                // The old size is taken out before the new length is added back, so overwriting
                // one key keeps the total right.
                _total -= existing.Bytes;
                existing.Bytes = png.Length;
                existing.WrittenUtc = now;
                existing.UsedUtc = now;
            }
            else Add(new Entry(uid, key, png.Length, now, now));
            _total += png.Length;

            if (priority && _intakeSet.Add(uid))
            {
                _intake.Add(uid);
                // Past 2000 uids the oldest are dropped from the front, so 2001 drops one. The set
                // is rebuilt to match.
                if (_intake.Count > MaxIntakePriority) { _intake.RemoveRange(0, _intake.Count - MaxIntakePriority); _intakeSet = new HashSet<string>(_intake, StringComparer.Ordinal); }
                SaveIntake();
            }
            // refresh a game copy already on disk
            if (uid.Length > 0 && _gameBytes.ContainsKey(uid)) WriteGameCopy(uid, png);
            TrimIfOver();
        }
    }

    public void NoteGameFile(string uid)
    {
        lock (_gate)
        {
            Load();
            var path = gameFileFor(uid);
            if (!File.Exists(path)) return;
            // Replaces any size counted before for this uid rather than adding to it.
            _total -= _gameBytes.GetValueOrDefault(uid);
            _gameBytes[uid] = new FileInfo(path).Length;
            _total += _gameBytes[uid];
            TrimIfOver();
        }
    }
    // — priority —

    public void SetClubPriority(IEnumerable<string> uids) { lock (_gate) _club = new(uids, StringComparer.Ordinal); }
    public bool IsPriority(string uid) { lock (_gate) { Load(); return _club.Contains(uid) || _intakeSet.Contains(uid); } }

    /// <summary>Empty the rolling cache; the game's copies are left alone.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            Load();
            // Copied with ToList because DeleteEntry removes from the dictionary. keepGameCopy is
            // true, so no game file is deleted here.
            foreach (var entry in _entries!.Values.ToList()) DeleteEntry(entry, true);
        }
    }

    public void Trim()
    {
        lock (_gate)
        {
            Load();
            TrimTo95(limitBytes()); // explicit, e.g. right after the limit is turned down
        }
    }

    // — internals —
    void TrimIfOver() { var limit = limitBytes(); if (_total > limit) TrimTo95(limit); }
    void TrimTo95(long limit)
    {
        // For example, a 500 MB limit (524288000 bytes) gives a target of 498073600.
        var target = (long)(limit * TrimTo);
        if (_total <= target) return;
        // Copied first because DeleteGameCopy removes keys from _gameBytes during the loop.
        foreach (var uid in _gameBytes.Keys.Where(uid => !_byUid.ContainsKey(uid)).ToList()) // game copies with nothing cached go first
        {
            if (_total <= target) return;
            DeleteGameCopy(uid);
        }
        // A priority uid sorts as 1, so every non-priority entry goes before any priority one.
        // Within each group the oldest UsedUtc goes first.
        foreach (var entry in _entries!.Values.OrderBy(e => _club.Contains(e.Uid) || _intakeSet.Contains(e.Uid) ? 1 : 0).ThenBy(e => e.UsedUtc).ToList()) // non-priority faces first, then least recently used
        {
            if (_total <= target) return;
            DeleteEntry(entry, false);
        }
    }

    void DeleteEntry(Entry entry, bool keepGameCopy)
    {
        var name = Name(entry.Uid, entry.Key);
        // If the delete throws IOException, the entry stays tracked and the total is unchanged.
        try { File.Delete(PathOf(name)); } catch (IOException) { return; }
        _entries!.Remove(name);
        _total -= entry.Bytes;
        var uidNoLonger = false;
        if (_byUid.TryGetValue(entry.Uid, out var list)) { list.Remove(entry); if (list.Count == 0) { _byUid.Remove(entry.Uid); uidNoLonger = true; } }
        // A game copy is removed only along with the uid's last cached entry, and never during
        // Clear.
        if (!keepGameCopy && uidNoLonger && entry.Uid.Length > 0) DeleteGameCopy(entry.Uid);
    }

    void DeleteGameCopy(string uid)
    {
        try { File.Delete(gameFileFor(uid)); } catch (IOException) { return; }
        _total -= _gameBytes.GetValueOrDefault(uid);
        _gameBytes.Remove(uid);
    }

    void WriteGameCopy(string uid, byte[] png)
    {
        var path = gameFileFor(uid);
        try
        {
            File.WriteAllBytes(path + ".tmp", png);
            File.Move(path + ".tmp", path, overwrite: true);
            // The total changes by the size difference: an old 300-byte copy replaced by 500 bytes
            // adds 200.
            _total += png.Length - _gameBytes.GetValueOrDefault(uid);
            _gameBytes[uid] = png.Length;
        }
        catch (IOException) { } // a live game window, probably: leave it
    }

    byte[]? ReadEntry(Entry entry)
    {
        var path = PathOf(Name(entry.Uid, entry.Key));
        try
        {
            var bytes = File.ReadAllBytes(path);
            entry.UsedUtc = DateTime.UtcNow;
            File.SetLastAccessTimeUtc(path, entry.UsedUtc); // survives restarts; the load takes the later of the two stamps
            return bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    void Load()
    {
        // After the first load the state is never rebuilt. PickUp and the write paths keep it
        // current.
        if (_entries is not null) return;
        _entries = new(StringComparer.Ordinal);
        _byUid = new(StringComparer.Ordinal);
        _total = 0;
        if (Directory.Exists(root))
        {
            foreach (var file in new DirectoryInfo(root).EnumerateFiles("*.png"))
            {
                AddFile(file);
            }
            var intakeFile = Path.Combine(root, IntakePriorityFile);
            if (File.Exists(intakeFile))
            {
                _intake = File.ReadAllLines(intakeFile).Where(line => line.Length > 0).ToList();
                _intakeSet = new HashSet<string>(_intake, StringComparer.Ordinal);
            }
        }
        _gameBytes = new(StringComparer.Ordinal);
        // The game folder is taken from the path for uid "0". Every PNG in it counts, with its
        // stem used as the uid.
        var gameDir = Path.GetDirectoryName(gameFileFor("0"));
        if (gameDir is not null && Directory.Exists(gameDir))
        {
            foreach (var file in new DirectoryInfo(gameDir).EnumerateFiles("*.png"))
            {
                _gameBytes[Path.GetFileNameWithoutExtension(file.Name)] = file.Length;
                _total += file.Length;
            }
        }
    }

    void AddFile(FileInfo file)
    {
        var stem = Path.GetFileNameWithoutExtension(file.Name);
        var sep = stem.IndexOf('_');
        string uid, key;
        // The stem is split at its first underscore, so "42_h3-ab" gives uid "42" and key "h3-ab".
        // A stem with no underscore, or one that starts with an underscore, becomes a key with an
        // empty uid.
        if (sep <= 0) { key = stem; uid = ""; }
        else
        {
            uid = stem[..sep];
            key = stem[(sep + 1)..];
        }
        // The later of the access and write stamps becomes the last-used time, which keeps the
        // read order across restarts.
        var lastUsedUtc = file.LastAccessTimeUtc > file.LastWriteTimeUtc ? file.LastAccessTimeUtc : file.LastWriteTimeUtc;
        Add(new Entry(uid, key, file.Length, file.LastWriteTimeUtc, lastUsedUtc));
        _total += file.Length;
    }

    void PickUp(string uid)
    {
        // The uid is placed inside a search pattern, so one with wildcards or path separators is
        // skipped.
        if (uid.Length == 0 || uid.AsSpan().ContainsAny("*?/\\") || !Directory.Exists(root)) return;
        try
        {
            foreach (var file in new DirectoryInfo(root).EnumerateFiles($"{uid}_*.png"))
                if (!_entries!.ContainsKey(Path.GetFileNameWithoutExtension(file.Name))) AddFile(file);
            var copy = gameFileFor(uid);
            if (!_gameBytes.ContainsKey(uid) && File.Exists(copy)) { _gameBytes[uid] = new FileInfo(copy).Length; _total += _gameBytes[uid]; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* the folder's mid-write; nothing yet */ }
    }

    void Add(Entry entry)
    {
        _entries![Name(entry.Uid, entry.Key)] = entry;
        // The first entry for a uid creates its list.
        if (!_byUid.TryGetValue(entry.Uid, out var list)) _byUid[entry.Uid] = list = [];
        list.Add(entry);
    }

    // — priority intake —
    void SaveIntake() { try { File.WriteAllLines(Path.Combine(root, IntakePriorityFile), _intake); } catch (IOException) { } }

    // — helpers —
    static string Name(string uid, string key) => uid.Length > 0 ? $"{uid}_{key}" : key;
    string PathOf(string name) => Path.Combine(root, name + ".png");
}
