using System.Text.Json;
using System.Text.Json.Serialization;

namespace FMDatabase;

/// <summary>
/// Real first- and surname counters per nation, collected by walking every
/// loaded person and counting their name ids —
/// the data technique the tooling's name reports rest on. Every loaded person
/// counts, whatever their role; national names accumulate over a lifetime, so
/// players carry them into retirement.
///
/// Filtering is a choice, not a given: a report decides what to include; the
/// names generator takes everyone, on the grounds that more observed names beat
/// fewer clean ones. Ties order by id, so a Build is deterministic.
///
/// Built on demand and saved as a JSON sidecar.
/// </summary>
public sealed partial class NationNameIndex
{
    /// <summary>The fewest names a nation needs before the index will draw its
    /// names. Below that the picks would keep repeating, so the caller keeps
    /// its shuffle for that nation.</summary>
    public const int MinimumNames = 20;

    private readonly Dictionary<int, NationNames> _byNation;

    private NationNameIndex(Dictionary<int, NationNames> byNation) => _byNation = byNation;

    public IReadOnlyCollection<int> Nations => _byNation.Keys;

    /// <summary>How many people of the nation were counted, and how many
    /// distinct names the two sides carry.</summary>
    public (int FirstNames, int Surnames, int People) Count(int nationId) =>
        _byNation.TryGetValue(nationId, out var nation)
            ? (nation.FirstNames.Count, nation.Surnames.Count, nation.People)
            : (0, 0, 0);

    // The counts — best first, id to break ties — for a report or an inspection
    // to print; `take` caps the list.
    public IReadOnlyList<(uint Id, int Count)> FirstNames(int nationId, int take = int.MaxValue) =>
        _byNation.TryGetValue(nationId, out var nation) ? Top(nation.FirstNames, take) : [];

    public IReadOnlyList<(uint Id, int Count)> Surnames(int nationId, int take = int.MaxValue) =>
        _byNation.TryGetValue(nationId, out var nation) ? Top(nation.Surnames, take) : [];

    private static List<(uint Id, int Count)> Top(List<NameCount> counts, int take) =>
        [.. counts.OrderByDescending(p => p.Count).ThenBy(p => p.Id).Take(take).Select(p => (p.Id, p.Count))];

    /// <summary>Whether the nation's counts would let <see cref="Draw"/> use
    /// them at all — at least <see cref="MinimumNames"/> firsts and surnames.</summary>
    public bool KnowsEnough(int nationId) =>
        _byNation.TryGetValue(nationId, out var nation)
        && nation.FirstNames.Count >= MinimumNames && nation.Surnames.Count >= MinimumNames;

    /// <summary>One first and one surname, each picked at random in proportion to
    /// its count: a name everyone carries comes up most often, the ordinary ones
    /// pepper the output over and over, and the rare ones appear rarely. Null when
    /// the nation is not KnowsEnough; the caller then falls back to its shuffle.</summary>
    public (uint FirstNameId, uint SurnameId)? Draw(int nationId, Random rng)
    {
        ArgumentNullException.ThrowIfNull(rng);
        if (!KnowsEnough(nationId))
        {
            return null;
        }

        // The indexer cannot throw here because KnowsEnough has already found the nation. Both
        // lists hold at least MinimumNames entries, so neither is empty.
        var nation = _byNation[nationId];
        return (Weighted(nation.FirstNames, rng), Weighted(nation.Surnames, rng));
    }

    /// <summary>A draw weighted by count, deterministic for a seeded rng: walk the
    /// list subtracting counts until the running point is covered. The list is
    /// ordered best-first, so the common names cost the fewest steps.</summary>
    private static uint Weighted(List<NameCount> weighted, Random rng)
    {
        // The sum is a long so that many large counts cannot overflow an int.
        long total = 0;
        foreach (var name in weighted) total += name.Count;

        // NextInt64 draws from 0 up to total - 1. With counts 5, 3, 2 (total 10), a point of 6
        // leaves 1 after the first name and -2 after the second, so the second name is picked.
        // Each name wins exactly its count's share of the points.
        long point = rng.NextInt64(total);
        foreach (var name in weighted)
        {
            point -= name.Count;
            if (point < 0) return name.Id;
        }

        // With counts of at least 1, as Build produces, the loop always returns before this line.
        // It serves only a list whose counts never cover the point.
        return weighted[^1].Id;
    }

    /// <summary>Counts every person once. People of nation 0, and people
    /// lacking either name id, never count.</summary>
    public static NationNameIndex Build(PeopleDatabase people, IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(people);

        // First names, surnames and the headcount per nation. Dictionaries, not
        // per-nation arrays sized at the largest id.
        var first = new Dictionary<int, Dictionary<uint, int>>();
        var surname = new Dictionary<int, Dictionary<uint, int>>();
        var headcount = new Dictionary<int, int>();
        var counted = 0;

        void Bump(Dictionary<int, Dictionary<uint, int>> into, int nation, uint id)
        {
            if (!into.TryGetValue(nation, out var counts))
            {
                into[nation] = counts = [];
            }

            counts[id] = counts.GetValueOrDefault(id) + 1;
        }

        foreach (var person in people.EnumeratePeople())
        {
            // The counter includes people skipped below, so progress tracks everyone enumerated
            // and is reported once per 50,000.
            if (++counted % 50_000 == 0)
            {
                progress?.Report($"Counting names by nation… {counted:N0} people");
            }

            var nation = person.NationId;
            // Nation 0 never gets an entry in the index.
            if (nation == 0)
            {
                continue;
            }

            // A person without a name is one the game did not carry one for; the
            // add screen offers no blank first name, so the index meets none.
            if (person.Name is not { FirstNameId: not uint.MaxValue, SurnameId: not uint.MaxValue } name)
            {
                continue;
            }

            Bump(first, nation, name.FirstNameId);
            Bump(surname, nation, name.SurnameId);
            headcount[nation] = headcount.GetValueOrDefault(nation) + 1;
        }

        var byNation = new Dictionary<int, NationNames>();
        // Every nation in first is also in surname and headcount, because all three are bumped
        // together for each counted person. That is why the lookups below cannot miss.
        foreach (var (nation, firstCounts) in first)
        {
            byNation[nation] = new()
            {
                People = headcount[nation],
                FirstNames = Flatten(firstCounts),
                Surnames = Flatten(surname[nation])
            };
        }

        progress?.Report($"Counted {counted:N0} people into {byNation.Count:N0} nations.");
        return new NationNameIndex(byNation);

        static List<NameCount> Flatten(Dictionary<uint, int> counts)
        {
            // Best-first order lets Weighted stop early on common names. The id tie-break makes
            // the order, and so every seeded draw, the same on each Build.
            return [.. counts.OrderByDescending(s => s.Value).ThenBy(t => t.Key).Select(u => new NameCount { Id = u.Key, Count = u.Value })];
        }
    }

    /// <summary>Builds the index straight from the names report's counts, so
    /// drawing off fresh counts and drawing off a rebuilt index return alike
    /// names.</summary>
    public static NationNameIndex FromCounts(
        IReadOnlyDictionary<int, (IReadOnlyList<(uint Id, int Count)> First, IReadOnlyList<(uint Id, int Count)> Sur)> counts)
    {
        ArgumentNullException.ThrowIfNull(counts);

        var byNation = new Dictionary<int, NationNames>();

        foreach (var (nation, (first, sur)) in counts)
        {
            // Each person adds exactly one first name, so the first-name counts sum to the
            // headcount. The lists keep the caller's order, and a seeded draw matches Build's only
            // when that order is also count-descending with ties by id.
            byNation[nation] = new() { People = first.Sum(p => p.Count),
                                       FirstNames = [.. first.Select(p => new NameCount { Id = p.Id, Count = p.Count })],
                                       Surnames   = [.. sur.Select(p => new NameCount { Id = p.Id, Count = p.Count })] };
        }
        return new NationNameIndex(byNation);
    }

    // The sidecar schema belongs to this index; a change to it needs an old file
    // to fail to load, hence no version for the reader to default over.
    public void Save(string path) => File.WriteAllText(path,
        JsonSerializer.Serialize(_byNation, NationNameJson.Default.NationNameMap));

    /// <summary>The saved index, or null when there is none or it cannot be read.</summary>
    public static NationNameIndex? Load(string path)
    {
        if (!File.Exists(path)) return null;
        // Only JSON and I/O failures turn into null. Any other exception reaches the caller.
        try
        {
            var byNation = JsonSerializer.Deserialize(File.ReadAllText(path), NationNameJson.Default.NationNameMap);
            // An empty map is treated like a missing file, so the caller gets null and can
            // rebuild.
            return byNation is { Count: > 0 } ? new NationNameIndex(byNation) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    private sealed class NationNames
    {
        [JsonPropertyName("people")]      public int People { get; set; }

        [JsonPropertyName("first")] public List<NameCount> FirstNames { get; set; } = [];

        [JsonPropertyName("last")]  public List<NameCount> Surnames { get; set; } = [];
    }

    private sealed class NameCount
    {
        /// <summary>
        /// Short keys keep the sidecar compact, since every counted name writes one of these pairs.
        /// </summary>
        [JsonPropertyName("id")]      public uint Id { get; set; }

        [JsonPropertyName("n")] public int Count { get; set; }
    }

    // Source-generated serializer context for the sidecar.
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(Dictionary<int, NationNames>), TypeInfoPropertyName = "NationNameMap")]
    private sealed partial class NationNameJson : JsonSerializerContext;
}
