using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FMPlayerDb;

namespace IxreVia.Application.Players.Similarity;

/// <summary>
/// Keeps decoded populations warm so repeated similarity searches do not rescan a whole database every
/// time. The key carries the file's write time and size, which means a rebuilt snapshot is never served a
/// stale population just because it kept its name. A small number of entries is enough: the working set
/// is one query per open database, identified both ways.
/// </summary>
public sealed class ShapePopulationCache
{
    public const int DefaultCapacity = 8;

    private readonly object _gate = new();
    private readonly Dictionary<Key, Entry> _entries = new();
    private readonly int _capacity;
    private long _clock;

    public ShapePopulationCache(int capacity = DefaultCapacity)
    {
        // A capacity of zero or less would leave the eviction loop below running on an empty
        // dictionary, where MinBy returns null. One is therefore the floor.
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>Returns the population for this database, building it once and reusing it afterwards.</summary>
    public ShapePopulation Get(PlayerQuery query, bool projected)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Full paths let a relative and an absolute spelling of one file share a key.
        var database = Path.GetFullPath(query.PopulationPath);
        var shared = Path.GetFullPath(query.DatabasePath);
        var file = new FileInfo(database);
        // A missing file stamps as 0 ticks and 0 bytes, so once the file appears its real stamp
        // forms a new key.
        var key = new Key(database, projected, file.Exists ? file.LastWriteTimeUtc.Ticks : 0, file.Exists ? file.Length : 0);

        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out entry!))
            {
                // The same file under another key is a different answer, never a lookalike.
                foreach (var stale in _entries.Keys.Where(k => k.Path == key.Path && k.Projected == key.Projected).ToList())
                {
                    _entries.Remove(stale);
                }

                // The bound is twice the capacity, one slot per database in each projection mode.
                // At the default of 8, eviction runs until 15 entries remain, and the new entry
                // makes 16.
                while (_entries.Count >= _capacity * 2)
                {
                    var oldest = _entries.Values.MinBy(e => e.LastUsed)!;
                    _entries.Remove(oldest.Key);
                }

                entry = new Entry(key, new Lazy<ShapePopulation>(
                    () =>
                    {
                        // Build against a query that reads the population file. Pointing it at the current
                        // database instead would silently mix projected values into an unprojected population.
                        using var sibling = database == shared
                            ? new PlayerQuery(database)
                            : new PlayerQuery(shared, database);
                        return ShapePopulation.Build(sibling, projected);
                    },
                    LazyThreadSafetyMode.ExecutionAndPublication));
                _entries[key] = entry;
            }

            // A counter bumped under the lock orders entries by use, so the least recently used
            // entry is evicted first.
            entry.LastUsed = ++_clock;
        }

        // The build runs outside the lock, so a slow scan of one database never blocks lookups for
        // another. The Lazy's ExecutionAndPublication mode still lets only one caller build a
        // given key while the others wait for its result.
        try
        {
            return entry.Population.Value;
        }
        catch
        {
            // A failed build is not an answer to keep handing back — the next request tries again.
            lock (_gate)
            {
                _entries.Remove(key);
            }
            throw;
        }
    }

    /// <summary>Drops every entry for this database, for when it is rebuilt or closed.</summary>
    public void Evict(string databasePath)
    {
        var path = Path.GetFullPath(databasePath);
        lock (_gate)
        {
            foreach (var key in _entries.Keys.Where(k => string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _entries.Remove(key);
            }
        }
    }

    /// <summary>How many populations are warm, for tests and diagnostics.</summary>
    public int Count { get { lock (_gate) { return _entries.Count; } } }

    private readonly record struct Key(string Path, bool Projected, long WriteTicks, long Length);

    private sealed class Entry(Key key, Lazy<ShapePopulation> population)
    {
        public Key Key { get; } = key;
        public Lazy<ShapePopulation> Population { get; } = population;
        public long LastUsed { get; set; }
    }
}
