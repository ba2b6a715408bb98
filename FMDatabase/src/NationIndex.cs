using System.Reflection;
using System.Text.Json;

namespace FMDatabase;

// The game's file code to runtime NationId mapping, loaded from the embedded nation_index.json.
public sealed class NationIndex {
    private readonly Dictionary<uint, int> _nationIds;

    private NationIndex(Dictionary<uint, int> nationIds)
    {
        _nationIds = nationIds;
    }

    public int Count => _nationIds.Count;

    // NationId for an owner file code; 0 when the nation is not on this map.
    public int NationId(uint code) =>
        _nationIds.TryGetValue(code, out var id) ? id : 0;

    // The first file code that maps to the given NationId, if any.
    public uint? DenseCode(int nationId)
    {
        // Linear scan; when several codes share a NationId, the one returned follows the
        // dictionary's enumeration order.
        foreach (var (fileCode, id) in _nationIds)
        {
            if (id == nationId)
            {
                return fileCode;
            }
        }

        return null;
    }

    // Code 0 means no country.
    public int LiveNationId(uint code) => code == 0 ? 0 : NationId(code);

    // Code 0 is looked up in the map for dated blocks and means no country otherwise.
    public int OwnedBlockNationId(uint code, bool dated)
    {
        if (code != 0)
        {
            return NationId(code);
        }

        // If code 0 is not on the map, a dated block still gets 0.
        return dated ? NationId(0) : 0;
    }

    public static NationIndex Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Matched by suffix so the resource's namespace prefix does not matter; the first matching
        // name is used.
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("nation_index.json", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Embedded nation_index.json is missing.");
        using var stream = assembly.GetManifestResourceStream(resource);
        using var document = JsonDocument.Parse(stream!);
        var nationIds = new Dictionary<uint, int>();
        foreach (var property in document.RootElement.GetProperty("index").EnumerateObject())
        {
            // Keys that are not unsigned integers are skipped, a repeated code keeps the last
            // value, and an entry without nationId throws.
            if (uint.TryParse(property.Name, out var fileCode))
            {
                nationIds[fileCode] = property.Value.GetProperty("nationId").GetInt32();
            }
        }

        return new NationIndex(nationIds);
    }
}
