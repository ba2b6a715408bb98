using System.Text;

namespace FMDatabase;

/// <summary>
/// The competition table compiled into the client database, read the way <see cref="ClubTable"/>
/// reads the clubs. The reputation can be added from the server database.
///
/// Each record is its own 27-byte block (a long, a small int and a byte, then the nation reference
/// and the tier byte: 1 for the top division of its nation, 0 for no pyramid level), then its name,
/// short name and code, each length-prefixed, then its ordinal followed by its id, twice. The
/// ordinals climb with record order. The server database repeats each competition's ordinal and id,
/// twice, right after the reputation (u16) that ends its fields.
/// </summary>
public static class CompetitionTable
{
    private const int MaxNameLength = 96;

    /// <summary>The competition's own block, which ends just before its name.</summary>
    private const int BlockLength = 27;

    private const int BlockNationOffset = 8 + 4 + 1;
    private const int BlockTierOffset = BlockNationOffset + 4;

    private const uint NoNation = uint.MaxValue;

    /// <summary>Ordinals above this are not competition ordinals.</summary>
    private const uint MaxOrdinal = 100_000;

    private const int MaxReputation = 10_000;

    /// <summary>Names must be well-formed UTF-8. Anything that does not decode cleanly is not a name.</summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Every competition the scan can prove, in record order, with its names and code as authored.
    /// </summary>
    /// <param name="clientDb">The client database the names, nations and tiers are read from.</param>
    /// <param name="serverDb">The server database the reputation is read from, or null, which leaves every reputation 0.</param>
    public static IReadOnlyList<Competition> Read(MappedFile clientDb, MappedFile? serverDb = null)
    {
        ArgumentNullException.ThrowIfNull(clientDb);

        var data = clientDb.Span;
        var nations = NationIndex.Load();
        var competitions = new List<Competition>();

        // The previously read ordinal; -1 means "before the table". Ordinals climb with record order.
        long prevOrd = -1;
        for (var i = 0; i + 4 <= data.Length; i++)
        {
            // The three lengths and the doubled id come first: they are cheap to test, and a
            // strictly climbing ordinal tells a record from bytes that merely look like lengths.
            var at = i;
            if (!TrySkipText(data, ref at) || !TrySkipText(data, ref at) || !TrySkipText(data, ref at) || at + 12 > data.Length) continue;
            var ordinal = DatTableIndex.ReadU32(data, at);
            var id = DatTableIndex.ReadU32(data, at + 4);
            if (id is 0 or uint.MaxValue || id != DatTableIndex.ReadU32(data, at + 8) || ordinal > MaxOrdinal || ordinal <= prevOrd) continue;

            var text = i;
            if (ReadText(data, ref text) is not { } name || ReadText(data, ref text) is not { } shortName
                || ReadText(data, ref text) is not { } code) continue;

            // The block's first and last bytes are zero; a record without such a block has no
            // nation and no tier.
            var block = i - BlockLength;
            var owned = block >= 0 && data[block] == 0 && data[block + BlockLength - 1] == 0;
            var nation = owned ? DatTableIndex.ReadU32(data, block + BlockNationOffset) : NoNation;
            competitions.Add(new Competition(id, (int)ordinal, name, shortName, code, 0,
                owned ? data[block + BlockTierOffset] : 0, nation == NoNation ? 0 : nations.NationId(nation)));

            prevOrd = ordinal;
            // Resuming after the doubled id keeps the scan from matching inside a record just accepted.
            i = at + 11;
        }

        if (serverDb == null)
            return competitions;

        var reputations = ReadReputations(serverDb.Span, competitions.ToDictionary(c => (uint)c.Ordinal, c => c.Id));
        return competitions.Select(c => reputations.TryGetValue(c.Id, out var reputation) ? c with { Reputation = reputation } : c).ToList();
    }

    /// <summary>
    /// Finds each competition's ordinal and id, written twice, in the server database, in climbing
    /// order, and reads the reputation in the two bytes before them.
    /// </summary>
    private static Dictionary<uint, int> ReadReputations(ReadOnlySpan<byte> data, IReadOnlyDictionary<uint, uint> idByOrdinal)
    {
        var reputations = new Dictionary<uint, int>();
        long prevOrd = -1;
        for (var i = 2; i + 12 <= data.Length; i++)
        {
            var ordinal = DatTableIndex.ReadU32(data, i);
            if (ordinal <= prevOrd || !idByOrdinal.TryGetValue(ordinal, out var id)
                || DatTableIndex.ReadU32(data, i + 4) != id || DatTableIndex.ReadU32(data, i + 8) != id) continue;

            var reputation = data[i - 2] | data[i - 1] << 8;
            if (reputation <= MaxReputation)
                reputations[id] = reputation;
            prevOrd = ordinal;
            i += 11;
        }
        return reputations;
    }

    private static bool TrySkipText(ReadOnlySpan<byte> data, ref int p)
    {
        if (p + 4 > data.Length) return false;
        var length = (int)DatTableIndex.ReadU32(data, p);
        if (length is < 1 or > MaxNameLength || p + 4 + length > data.Length) return false;
        p += 4 + length;
        return true;
    }

    /// <summary>The length-prefixed text at <paramref name="p"/>, or null when it isn't well-formed, holds a control character or has no letter.</summary>
    private static string? ReadText(ReadOnlySpan<byte> data, ref int p)
    {
        var length = (int)DatTableIndex.ReadU32(data, p);
        string text;
        try
        {
            text = StrictUtf8.GetString(data.Slice(p + 4, length));
        }
        catch (ArgumentException)
        {
            return null;
        }

        p += 4 + length;
        return text.Any(char.IsControl) || !text.Any(char.IsLetter) ? null : text;
    }
}
