/*
 * Wraps one filed save's shortlist snapshot, which may be absent, and answers name, count and
 * player-id queries over it. The constructor builds a name index once. List and AllPlayerIds read
 * the raw lists, while PlayerIds goes through the index.
 */
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Shortlists;

namespace FMPlayerDb;

/// <summary>
/// One filed save snapshot exposed through the read-side shortlist capability.
/// </summary>
public sealed class FiledSaveShortlists
{
    private readonly SaveShortlistSnapshotDto? _snapshot;
    private readonly Dictionary<string, SaveShortlistDto> _byName;

    public FiledSaveShortlists(
        string databasePath,
        string stamp,
        string savePath,
        SaveShortlistSnapshotDto? snapshot)
    {
        _snapshot = snapshot;
        // Grouping by ordinal name keeps only the first list of any duplicated name, so PlayerIds
        // for that name sees the first list while List still reports every list.
        _byName = (_snapshot?.Lists ?? [])
            .GroupBy(list => list.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        DatabasePath = databasePath;
        Stamp = stamp;
        SavePath = savePath;
    }

    public string DatabasePath { get; }
    public string Stamp { get; }
    public string SavePath { get; }
    public bool Read => _snapshot is not null;
    public DateTime SavedUtc => _snapshot?.SaveStampUtc ?? default;

    /// <summary>
    /// Each count adds the unresolved entries to the resolved ids; with no snapshot the result is
    /// an empty list.
    /// </summary>
    public IReadOnlyList<ShortlistInfo> List()
        => (_snapshot?.Lists ?? [])
            .Select(list => new ShortlistInfo(
                list.Name,
                SavePath,
                list.PlayerIds.Count + list.Unresolved,
                SavedUtc))
            .ToList();

    public IReadOnlyList<uint> PlayerIds(string name)
        => _byName.TryGetValue(name, out SaveShortlistDto? list)
            ? [.. list.PlayerIds.Select(id => (uint)id)]
            : [];

    public IReadOnlySet<uint> AllPlayerIds()
        => (_snapshot?.Lists ?? [])
            .SelectMany(list => list.PlayerIds)
            .Select(id => (uint)id)
            .ToHashSet();
}
