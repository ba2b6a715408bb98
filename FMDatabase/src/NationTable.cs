/*
 * Builds a lookup of nations by id and by any of their writings, either from an embedded JSON
 * resource or by scanning the bytes of a LangUpdateDb; both paths feed the same records into
 * FromRecords. The binary scan first finds England's record by its exact bytes. It then steps
 * backwards to the earliest record whose parsed end lands exactly on the current start, and parses
 * forward from there. Each record is a u32 id followed by four length-prefixed UTF-8 strings
 * (name, short name, code, demonym), with an optional single byte between strings.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace FMDatabase;

/// <summary>The nation-name table: FM25 id, display name, country code, demonym.</summary>
public sealed class NationTable
{
    /// <summary>
    /// Throws on invalid UTF-8, so ReadText can reject a wrong position instead of decoding it into
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly Dictionary<int, Nation> _nations;
    /// <summary>
    /// Case-insensitive keys (the comparer is set in FromRecords); when two nations share a
    /// writing, the first one added keeps it.
    /// </summary>
    private readonly Dictionary<string, Nation> _byText;

    private NationTable(Dictionary<int, Nation> nations, Dictionary<string, Nation> byText)
    {
        _nations = nations;
        _byText = byText;
    }

    /// <summary>Nations in the table.</summary>
    public int Count => _nations.Count;

    /// <summary>All nations.</summary>
    public IEnumerable<Nation> All => _nations.Values;

    public Nation? Find(int id) => _nations.TryGetValue(id, out var nation) ? nation : null;

    /// <summary>
    /// Looks a nation up by any of its writings, ignoring case: its name, its short name, its code or its demonym.
    /// </summary>
    public Nation? FindByText(string text)
    {
        // Null, empty or whitespace-only input returns null. Other input is trimmed before lookup,
        // but the stored keys were added as they were read.
        return string.IsNullOrWhiteSpace(text) ? null : _byText.TryGetValue(text.Trim(), out var nation) ? nation : null;
    }

    public string? Name(int id) => Find(id)?.Name;
    public string? Demonym(int id) => Find(id)?.Demonym;

    /// <summary>Loads the table from the embedded <c>nation_table.json</c>.</summary>
    public static NationTable Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first resource whose name ends with nation_table.json, whatever namespace
        // prefix the build gave it.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("nation_table.json", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Embedded nation_table.json is missing.");
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var json = JsonDocument.Parse(stream);
        var records = new List<NationNameRecord>();
        foreach (var property in json.RootElement.GetProperty("nations").EnumerateObject())
        {
            // Entries whose key isn't an integer are skipped. A missing name, code or demonym
            // makes GetProperty throw, while short_name is optional.
            if (int.TryParse(property.Name, out var id))
            {
                records.Add(new NationNameRecord(
                    id,
                    property.Value.GetProperty("name").GetString() ?? string.Empty,
                    property.Value.TryGetProperty("short_name", out var shortName) ? shortName.GetString() ?? string.Empty : string.Empty,
                    property.Value.GetProperty("code").GetString() ?? string.Empty,
                    property.Value.GetProperty("demonym").GetString() ?? string.Empty));
            }
        }

        return FromRecords(records);
    }

    /// <summary>Builds the table from the nation records in a <c>LangUpdateDb</c>.</summary>
    public static NationTable Build(MappedFile langUpdateDb)
    {
        ArgumentNullException.ThrowIfNull(langUpdateDb);
        var records = ReadNationRecords(langUpdateDb.Span);
        // A low count means the scan started or stopped in the wrong place, so the build fails
        // instead of returning a partial table.
        if (records.Count < 150)
        {
            throw new InvalidDataException($"Expected the nation table in {langUpdateDb.Path} to hold hundreds of nations, found {records.Count}.");
        }

        return FromRecords(records);
    }

    private static NationTable FromRecords(IEnumerable<NationNameRecord> records)
    {
        var nations = new Dictionary<int, Nation>();
        var byText = new Dictionary<string, Nation>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            var nation = new Nation(record.Id, record.Name, record.Code, record.Demonym);
            // A repeated id overwrites the earlier nation here, but the earlier nation's writings
            // stay in byText.
            nations[nation.Id] = nation;
            foreach (var text in new[] { nation.Name, record.ShortName, nation.Code, nation.Demonym })
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    byText.TryAdd(text, nation);
                }
            }
        }

        return new NationTable(nations, byText);
    }

    private sealed record NationNameRecord(int Id, string Name, string ShortName, string Code, string Demonym);

    private static List<NationNameRecord> ReadNationRecords(ReadOnlySpan<byte> data)
    {
        var anchor = FindNationAnchor(data);
        var start = FindTableStart(data, anchor);
        var records = new List<NationNameRecord>(256);
        var position = start;
        var deadEnds = 0;
        while (position < data.Length && deadEnds < 3)
        {
            if (TryNationRecord(data, position) is { } result)
            {
                deadEnds = 0;
                records.Add(result.Record);
                position = result.Next;
            }
            else
            {
                // A position that holds no record is skipped one byte at a time; three consecutive misses end the table.
                deadEnds++;
                position++;
            }
        }

        return records;
    }

    private static int FindNationAnchor(ReadOnlySpan<byte> data)
    {
        const string england = "England";
        // 15 bytes: the u32 id value 765, the u32 length 7, then ASCII "England". This is the same
        // shape as the start of a record, so the match sits on England's id.
        Span<byte> anchor = stackalloc byte[8 + england.Length];
        WriteU32(anchor, 765);
        WriteU32(anchor[4..], (uint)england.Length);
        System.Text.Encoding.ASCII.GetBytes(england, anchor[8..]);
        var found = data.IndexOf(anchor);
        if (found < 0)
        {
            throw new InvalidDataException("Could not find the England nation-table anchor.");
        }

        return found;
    }

    private static int FindTableStart(ReadOnlySpan<byte> data, int anchor)
    {
        var start = anchor;
        while (true)
        {
            int? previous = null;
            // Tries each earlier offset from 8 to 399 bytes back. The first candidate whose parsed
            // record ends exactly at the current start becomes the new start, and the outer loop
            // repeats from there.
            for (var gap = 8; gap < 400; gap++)
            {
                var candidate = start - gap;
                if (candidate < 0)
                {
                    break;
                }

                if (TryNationRecord(data, candidate) is { Next: { } next } && next == start)
                {
                    previous = candidate;
                    break;
                }
            }

            if (previous is null)
            {
                // No record within reach ends here, so this is treated as the table's first
                // record.
                return start;
            }

            start = previous.Value;
        }
    }

    private static (NationNameRecord Record, int Next)? TryNationRecord(ReadOnlySpan<byte> data, int position)
    {
        if (position < 0 || position + 4 > data.Length)
        {
            return null;
        }

        var id = ReadU32(data, position);
        // Rejects zero and any value above int.MaxValue, so the later cast to int keeps the value
        // unchanged.
        if (id > int.MaxValue || id == 0)
        {
            return null;
        }

        var cursor = position + 4;
        if (ReadText(data, cursor) is not { } name)
        {
            return null;
        }

        cursor = SkipSeparatorToNextLength(data, name.Next);
        if (ReadText(data, cursor) is not { } shortName)
        {
            return null;
        }

        cursor = SkipSeparatorToNextLength(data, shortName.Next);
        // The code must be 2 to 4 characters, all uppercase letters. This is the tightest check
        // against false matches: "ENG" passes, while "Eng" or "EN1" fail.
        if (ReadText(data, cursor) is not { } code || code.Text.Length is < 2 or > 4 || !code.Text.All(char.IsUpper))
        {
            return null;
        }

        cursor = SkipSeparatorToNextLength(data, code.Next);
        if (ReadText(data, cursor) is not { } demonym)
        {
            return null;
        }

        var next = demonym.Next;
        // Consumes one trailing 0 or 0xFF byte, so Next points at the following record's id and
        // FindTableStart's exact-end comparison can match.
        if (next < data.Length && data[next] is 0 or 0xFF)
        {
            next++;
        }

        return (new NationNameRecord((int)id, name.Text, shortName.Text, code.Text, demonym.Text), next);
    }

    private static int SkipSeparatorToNextLength(ReadOnlySpan<byte> data, int position)
    {
        // Returns position if its four bytes already read as a plausible length. Otherwise it
        // skips one separator byte when the bytes after it do. For example, bytes 00 05 00 00 00
        // read 1280 at position but 5 at position+1, so it returns position+1. If neither reads as
        // a length, position comes back unchanged and ReadText usually fails there.
        if (LooksLikeLength(data, position))
        {
            return position;
        }

        return position < data.Length && LooksLikeLength(data, position + 1) ? position + 1 : position;
    }

    private static bool LooksLikeLength(ReadOnlySpan<byte> data, int position)
    {
        if (position < 0 || position + 4 > data.Length)
        {
            return false;
        }

        var value = ReadU32(data, position);
        return value is >= 1 and <= 64;
    }

    private static (string Text, int Next)? ReadText(ReadOnlySpan<byte> data, int position)
    {
        if (position + 4 > data.Length)
        {
            return null;
        }

        // A u32 above int.MaxValue becomes negative here and is caught by the lower bound. Lengths
        // over 64 bytes are also refused.
        var length = (int)ReadU32(data, position);
        if (length is < 1 or > 64 || position + 4 + length > data.Length)
        {
            return null;
        }

        string text;
        try
        {
            text = StrictUtf8.GetString(data.Slice(position + 4, length));
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Text containing control characters is rejected, which filters out binary bytes that
        // happen to be valid UTF-8.
        return text.Any(char.IsControl) ? null : (text, position + 4 + length);
    }

    /// <summary>
    /// Little-endian: bytes 34 12 00 00 give 0x1234.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) => data[offset] | (uint)data[offset + 1] << 8 | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24;

    private static void WriteU32(Span<byte> destination, uint value)
    {
        destination[0] = (byte)value;
        destination[1] = (byte)(value >> 8);
        destination[2] = (byte)(value >> 16);
        destination[3] = (byte)(value >> 24);
    }
}
