using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace FMTools.Graphics;

/// <summary>
/// Image folders under a root, indexed by player unique id — through each
/// folder's <c>config.xml</c> or through images named with the bare id.
/// </summary>
public sealed class UserGraphicsPortraitSource : IPlayerPortraitSource
{
    private readonly string _root;
    private readonly object _gate = new();

    // Built once, kept; rebuilt only when the tree's own stamp says something
    // moved
    private Dictionary<string, string> _index = new(StringComparer.Ordinal);
    private DateTime _lastScanUtc = DateTime.MinValue;
    /// <summary>
    /// Differs from the 0 of a missing root, so the first call builds even an empty index.
    /// </summary>
    private long _lastTreeStamp = -1;
    private static readonly TimeSpan RescanInterval = TimeSpan.FromSeconds(2);

    public UserGraphicsPortraitSource(string root) => _root = root;

    public PlayerPortraitSource Kind => PlayerPortraitSource.UserGraphicsFolder;

    /// <inheritdoc />
    public PlayerPortrait? TryRead(string uniqueId)
    {
        if (string.IsNullOrWhiteSpace(uniqueId)) return null;
        try
        {
            // The index can be up to two seconds old, so a listed file may already be gone. A file
            // rewritten in place keeps its path and is read fresh here.
            if (!GetIndex().TryGetValue(uniqueId, out string? path) || !File.Exists(path))
                return null;
            return new PlayerPortrait(File.ReadAllBytes(path), Kind, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file declines, so the resolver moves on to the next source.
            return null;
        }
    }

    /// <summary>
    /// The ids that currently have a picture.
    /// </summary>
    public IReadOnlyCollection<string> KnownIds => GetIndex().Keys;

    /// <summary>
    /// Gets the current id-to-file index, serving the last one for up to
    /// <see cref="RescanInterval"/> and otherwise revalidating it against the
    /// last-write times of the tree's folders.
    /// </summary>
    private Dictionary<string, string> GetIndex()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            if (now - _lastScanUtc < RescanInterval) return _index;
            // Stamped before the tree is walked, so the two-second throttle covers checks that
            // find nothing changed as well as rebuilds.
            _lastScanUtc = now;

            long stamp = ComputeTreeStamp();
            if (stamp == _lastTreeStamp) return _index;

            _lastTreeStamp = stamp;
            _index = BuildIndex();
            return _index;
        }
    }

    /// <summary>
    /// Combines every folder's last write into one number that changes when
    /// entries in the tree have been added, removed, or renamed.
    /// </summary>
    private long ComputeTreeStamp()
    {
        try
        {
            if (!Directory.Exists(_root)) return 0;

            long stamp = 17;
            foreach (string folder in EnumerateFolders())
            {
                unchecked
                {
                    // Wraps on overflow instead of throwing. With only the root, the stamp is 17 ×
                    // 31 + the root's ticks.
                    stamp = (stamp * 31) + new DirectoryInfo(folder).LastWriteTimeUtc.Ticks;
                }
            }
            return stamp;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any failure yields the same stamp, so repeated failures keep the last index, while
            // the first failure or the recovery differs and forces a rebuild.
            return long.MinValue;
        }
    }

    private IEnumerable<string> EnumerateFolders()
    {
        yield return _root;
        foreach (string subDirectory in Directory.EnumerateDirectories(_root, "*", SearchOption.AllDirectories))
            yield return subDirectory;
    }

    private Dictionary<string, string> BuildIndex()
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(_root)) return index;
        try
        {
            // Folders are enumerated lazily, so an error partway keeps the ones already indexed.
            foreach (string folder in EnumerateFolders())
                AddFolder(folder, index);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return index;
    }

    private static void AddFolder(string folder, Dictionary<string, string> index)
    {
        // The folder's image files, by name without extension
        Dictionary<string, string> files;
        try
        {
            files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.EnumerateFiles(folder))
            {
                if (!Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                // Names match config entries whatever their case. Two images that differ only in
                // extension leave whichever was enumerated last.
                files[Path.GetFileNameWithoutExtension(file)] = file;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // A folder without images is skipped before its config.xml is read.
        if (files.Count == 0) return;

        // config.xml maps image names to players' unique ids
        string configPath = Path.Combine(folder, "config.xml");
        // With no config.xml, bare-id names count.
        var amapOn = true;
        if (File.Exists(configPath))
        {
            (amapOn, var records) = ReadConfig(configPath);

            foreach ((string uniqueId, string name) in records)
            {
                if (files.TryGetValue(name, out string? imagePath))
                    Offer(index, uniqueId, imagePath);
            }
        }

        // Unless config.xml turned "amap" off, an image named with a bare,
        // all-digit id stands for that player
        if (!amapOn) return;

        foreach (KeyValuePair<string, string> entry in files)
        {
            (string name, string path) = entry;
            // A file named just ".png" has an empty name, which All would accept, so the length
            // check is needed.
            if (name.Length == 0 || !name.All(char.IsAsciiDigit)) continue;
            Offer(index, name, path);
        }
    }

    /// <summary>
    /// Records a picture for an id, with a newer overwriting an older one — the
    /// same id can turn up in several folders, and whichever order they come
    /// back in must not decide which one the player gets.
    /// </summary>
    private static void Offer(Dictionary<string, string> index, string uniqueId, string path)
    {
        if (!index.TryGetValue(uniqueId, out string? existing))
        {
            index[uniqueId] = path;
            return;
        }

        try
        {
            // Only a strictly newer file replaces the entry, so on a tie the first one offered
            // stays.
            if (File.GetLastWriteTimeUtc(path) > File.GetLastWriteTimeUtc(existing))
                index[uniqueId] = path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the one we had
        }
    }

    /// <summary>
    /// Reads a folder's <c>config.xml</c>: whether its <c>amap</c> boolean is
    /// on, and each record that maps an image name to a player's portrait path.
    /// </summary>
    private static (bool AmapOn, List<(string UniqueId, string Name)> Records) ReadConfig(string path)
    {
        var records = new List<(string UniqueId, string Name)>();
        var amapOn = true;
        try
        {
            XElement? root = XDocument.Load(path).Root;
            if (root is null) return (amapOn, records);

            foreach (XElement boolean in root.Elements("boolean"))
            {
                // The last amap entry wins. Any value other than "false", or no value at all,
                // leaves it on.
                if (string.Equals((string?)boolean.Attribute("id"), "amap", StringComparison.OrdinalIgnoreCase))
                    amapOn = !string.Equals((string?)boolean.Attribute("value"), "false", StringComparison.OrdinalIgnoreCase);
            }

            foreach (XElement record in root.Elements("list").Elements("record"))
            {
                string? key = ((string?)record.Attribute("from"))?.Trim();
                // Backslashed paths count the same as forward-slashed ones
                string? target = ((string?)record.Attribute("to"))?.Trim().Replace('\\', '/');
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(target)) continue;

                // After the slash swap, "graphics\pictures\person\12345\portrait" yields id 12345.
                Match match = PersonPortraitPath.Match(target);
                if (!match.Success) continue;
                records.Add((match.Groups["uid"].Value, key));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            // A malformed or locked config.xml keeps what was read so far
        }
        return (amapOn, records);
    }

    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp"];
    private static readonly Regex PersonPortraitPath = new(
        @"^graphics/pictures/person/(?<uid>\d+)/portrait$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
