using System.Text;
using IxreVia.Contracts.Import;

namespace FMDatabase;

/// <summary>
/// The cities compiled into the client database, with their coordinates. A city record is its
/// length-prefixed name, its latitude and longitude as float32, then its ordinal and its id written
/// twice, the trailer every table record of the file ends in.
/// </summary>
public sealed class CityTable
{
    private const int MaxNameLength = 96;

    private readonly Dictionary<uint, City> _cities;

    private CityTable(Dictionary<uint, City> cities) => _cities = cities;

    /// <summary>The city with this id; null for an unknown id or one of the two reserved markers.</summary>
    public City? Find(uint id) => id is 0 or uint.MaxValue || !_cities.TryGetValue(id, out var city) ? null : city;

    /// <summary>Every city record the scan can prove. The first record of a repeated id is kept.</summary>
    public static CityTable Read(MappedFile clientDb)
    {
        ArgumentNullException.ThrowIfNull(clientDb);
        var data = clientDb.Span;
        var cities = new Dictionary<uint, City>();
        var strict = new UTF8Encoding(false, throwOnInvalidBytes: true);

        // A record reads up to 4 + name + 8 + 12 bytes from its start.
        for (var i = 0; i + 4 + 20 <= data.Length; i++)
        {
            var length = (int)DatTableIndex.ReadU32(data, i);
            if (length is < 1 or > MaxNameLength || i + 4 + length + 20 > data.Length) continue;

            var at = i + 4 + length;
            var latitude = BitConverter.Int32BitsToSingle((int)DatTableIndex.ReadU32(data, at));
            var longitude = BitConverter.Int32BitsToSingle((int)DatTableIndex.ReadU32(data, at + 4));
            var id = DatTableIndex.ReadU32(data, at + 12);
            if (id is 0 or uint.MaxValue || DatTableIndex.ReadU32(data, at + 16) != id
                || !(latitude is >= -90f and <= 90f) || !(longitude is >= -180f and <= 180f)
                || latitude == 0f && longitude == 0f)
                continue;

            string name;
            try
            {
                name = strict.GetString(data.Slice(i + 4, length));
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (name.Any(char.IsControl) || !name.Any(char.IsLetter)) continue;

            cities.TryAdd(id, new City(id, latitude, longitude));
            i = at + 19;
        }

        return new CityTable(cities);
    }
}
