using System.IO;
using System.Text;
using IxreVia.Contracts.Import;

namespace FMDatabase;

/// <summary>
/// The club table compiled into the client database. It holds every club the scan can prove, with its
/// name, short name, nation and city. Reputation, balance and rivals can be added from the server
/// database, and divisions from a season history file.
///
/// Each record ends in its ordinal followed by its id, twice. The ordinals climb with record order.
/// </summary>
public sealed class ClubTable
{
    /// <summary>The marker a club reference holds when it names no club.</summary>
    public const uint NoClub = uint.MaxValue;

    private const int MaxNameLength = 96;

    /// <summary>The bytes that trail the ordinal and the twice-written id.</summary>
    private const int RecordTail = 4 + 22 + 1;

    /// <summary>Within a club's own block, a long, a small int and a byte come before the nation reference.</summary>
    private const int BlockNationOffset = 8 + 4 + 1;

    private const uint NoNation = uint.MaxValue;

    /// <summary>Ordinals above this are not club ordinals.</summary>
    private const uint MaxOrdinal = 400_000;

    private const long BeforeFirstOrdinal = -1;

    private const int MaxReputation = 10_000;
    private const int ServerFixedBlock = 46;
    private const int ServerBalanceOffset = 1;
    private const int MaxBalanceGbp = 1_000_000_000;
    private const int ServerContractEntry = 25;
    private const int ServerPersonEntry = 12;
    private const int ServerAfterReputation = 13;
    private const int ServerRelationshipEntry = 16;
    private const byte RivalryType = 5;

    /// <summary>
    /// Names must be well-formed UTF-8. Anything that does not decode cleanly is not a name.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    private readonly Dictionary<uint, Club> _clubs;

    private ClubTable(Dictionary<uint, Club> clubs) => _clubs = clubs;

    public int Count => _clubs.Count;

    /// <summary>Every club compiled, in no particular order.</summary>
    public IEnumerable<Club> All => _clubs.Values;

    /// <summary>Null when the id is unknown or is one of the two reserved markers.</summary>
    public Club? Find(uint id) => id is 0 or uint.MaxValue || !_clubs.TryGetValue(id, out var club) ? null : club;

    public string? Name(uint id) => Find(id)?.Name;
    public string? ShortName(uint id) => Find(id)?.ShortName;

    public static ClubTable Build(MappedFile clientDb) => Build(clientDb, null, null);

    /// <summary>
    /// Every club the scan can prove, with its name and short name as authored.
    /// </summary>
    /// <param name="clientDb">The client database the club names, nations and city references are read from.</param>
    /// <param name="serverDb">
    /// The server database the reputation, balance and rivals are read from, or null when it isn't at hand.
    /// In that case they all stay null.
    /// </param>
    /// <param name="plHistDtPath">
    /// The history database the club divisions are read from. Null leaves Division null throughout.
    /// </param>
    public static ClubTable Build(MappedFile clientDb, MappedFile? serverDb, string? plHistDtPath = null)
    {
        ArgumentNullException.ThrowIfNull(clientDb);

        var data = clientDb.Span;
        // 215 is the furthest a candidate reads with both names at the 96-byte cap: 4 + 96 + 4 +
        // 96 + 3 bytes, then the ordinal and the id twice, 12 bytes.
        var limit = data.Length - 200 - 15 - RecordTail;

        // The division table is opened on the read pool up front, so it pages in alongside the main scan.
        var plDivisions = plHistDtPath != null && ReadConcurrency.Threads > 1 ? Task.Run(() => ClubDivisions.Build(plHistDtPath)) : null;

        var nations = NationIndex.Load();
        var cities = CityTable.Read(clientDb);

        var clubs = new Dictionary<uint, Club>(100_000);

        // (ordinal, id) in record order, for matching the server database's records.
        var order = new List<KeyValuePair<uint, uint>>(100_000);

        // The previously read ordinal; -1 means "before the block". Ordinals climb with record order.
        long prevOrd = -1;
        int i = 0;
        while (i < limit)
        {
            var length = (int)ReadU32(data, i);
            if (length is < 1 or > MaxNameLength) { i++; continue; }

            var shortAt = i + 4 + length;
            var shortLength = (int)ReadU32(data, shortAt);
            if (shortLength is < 1 or > MaxNameLength) { i++; continue; }

            var idPos   = shortAt + 4 + shortLength + 3;
            var ordinal = ReadU32(data, idPos);
            var id      = ReadU32(data, idPos + 4);

            // The doubled id and the strictly climbing ordinal are what tell a real record from
            // bytes that merely look like two short lengths. prevOrd starts at -1 so ordinal 0 can
            // open the block.
            if (id is 0 or uint.MaxValue || id != ReadU32(data, idPos + 8) || ordinal > MaxOrdinal || ordinal <= prevOrd) { i++; continue; }

            var name  = ReadText(data, i + 4, length);
            var shortName = name == null ? null : ReadText(data, shortAt + 4, shortLength);
            if (name == null || shortName == null) { i++; continue; }

            var block = OwnBlock(data, i);
            var nation = block < 0 ? NoNation : ReadU32(data, block + BlockNationOffset);
            var nationId = nation == NoNation ? 0 : nations.NationId(nation);

            // The city reference is the four bytes right after the nation reference: 13 + 4 = 17.
            var city = block < 0 ? null : cities.Find(ReadU32(data, block + 17));

            // With a repeated id the first record keeps the table entry. Its ordinal still goes
            // into order.
            clubs.TryAdd(id, new Club(id, name, shortName, nationId, null, null, null, city, null));
            order.Add(new KeyValuePair<uint, uint>(ordinal, id));

            prevOrd = ordinal;
            // Resuming after the tail keeps the scan from matching inside a club just accepted.
            i = idPos + 12 + RecordTail; // past the ordinal, the twice-written id and the record's tail
        }

        // Too few clubs means the layout wasn't recognised. Failing here beats returning a partial
        // table.
        if (clubs.Count < 10_000)
        {
            throw new InvalidDataException(
                $"Expected the club table in {clientDb.Path} to hold tens of thousands of clubs, " +
                $"found {clubs.Count}. The container layout may have changed with the game version.");
        }

        // The server database repeats each club's ordinal and id. The fields between two such records
        // hold the club's reputation, balance and rivals.
        if (serverDb != null)
        {
            foreach (var (id, fields) in ReadServerFields(serverDb, order))
                if (clubs.TryGetValue(id, out var club))
                    clubs[id] = club with { Reputation = fields.Reputation, BalanceGbp = fields.BalanceGbp, Rivals = fields.Rivals };
        }

        // Every club the division table names gets its division.
        if (plHistDtPath != null)
        {
            // When the task wasn't started, the table is built here on this thread. GetResult
            // rethrows the task's own exception, not an AggregateException.
            var league = plDivisions?.GetAwaiter().GetResult() ?? ClubDivisions.Build(plHistDtPath);
            foreach (var (id, division) in league)
                if (clubs.TryGetValue(id, out var club))
                    clubs[id] = club with { Division = division };
        }

        return new ClubTable(clubs);
    }

    /// <summary>
    /// The start of a club's own block, which ends just before its name, or -1 when the bytes there don't fit.
    /// </summary>
    private static int OwnBlock(ReadOnlySpan<byte> data, int nameAt)
    {
        // RecordTail is 27, so the byte at at + 26 is the one just before the name. Both it and
        // the block's first byte must be zero. The at < 0 test covers a name near the start of the
        // file.
        var at = nameAt - RecordTail;
        return at < 0 || data[at] != 0 || data[at + 26] != 0 ? -1 : at;
    }

    /// <summary>
    /// Finds each club's ordinal and id, written twice, in the server database. It then reads the fields
    /// between one such record and the next.
    /// </summary>
    private static Dictionary<uint, ServerClubFields> ReadServerFields(MappedFile serverDb, List<KeyValuePair<uint, uint>> order)
    {
        var data = serverDb.Span;

        var idByOrdinal = new Dictionary<uint, uint>(order.Count);
        foreach (var (ordinal, id) in order)
            idByOrdinal[ordinal] = id;

        var hits = new List<KeyValuePair<int, uint>>(order.Count);
        long prevOrd = BeforeFirstOrdinal;
        // The 12-byte margin keeps the reads at i + 8 within the span. After a match, i += 11 plus
        // the loop's step moves past all 12 matched bytes.
        for (int i = 0; i < data.Length - 12; i++)
        {
            var ordinal = ReadU32(data, i);
            if (ordinal <= MaxOrdinal && ordinal > prevOrd && idByOrdinal.TryGetValue(ordinal, out var id)
                && ReadU32(data, i + 4) == id && ReadU32(data, i + 8) == id)
            {
                hits.Add(new KeyValuePair<int, uint>(i, id));
                prevOrd = ordinal;
                i += 11;
            }
        }

        var result = new Dictionary<uint, ServerClubFields>(hits.Count);
        for (int k = 1; k < hits.Count; k++)
        {
            var (at, id) = hits[k];
            // A club's fields sit between the end of the previous record and its own record, so
            // the first hit never gets any.
            var start = hits[k - 1].Key + 12 + RecordTail;
            if (start >= at) continue;

            var fields = ReadServerFields(data, start, at, idByOrdinal);
            if (fields.Reputation == null && fields.BalanceGbp == null && fields.Rivals == null) continue;

            result[id] = fields;
        }

        return result;
    }

    private static ServerClubFields ReadServerFields(ReadOnlySpan<byte> data, int start, int end, IReadOnlyDictionary<uint, uint>? ordinals = null)
    {
        var p = start;
        // A record opens with the name and then the short name, both length-prefixed.
        if (!TrySkipName(data, ref p, end) || !TrySkipName(data, ref p, end))
            return default;

        p += 8;
        if (p >= end) return default;
        // A count byte followed by that many four-byte entries. A count of 3 moves p by 13.
        p += 1 + 4 * data[p];
        if (p + ServerFixedBlock > end) return default;

        var balance = (int)ReadU32(data, p + ServerBalanceOffset);
        // The widening to long keeps Math.Abs from overflowing on int.MinValue. Zero is read as no
        // balance.
        int? balanceGbp = balance == 0 || Math.Abs((long)balance) > MaxBalanceGbp ? null : balance;

        p += ServerFixedBlock;
        if (p >= end) return new ServerClubFields(null, balanceGbp);
        p += 1 + ServerContractEntry * data[p];
        if (p >= end) return new ServerClubFields(null, balanceGbp);
        p += 1 + ServerPersonEntry * data[p];
        if (p + 2 > end) return new ServerClubFields(null, balanceGbp);

        var reputation = data[p] | data[p + 1] << 8;
        // Only a positive multiple of 50 up to 10,000 counts. 7,350 passes, while 7,351 or 0 give
        // null.
        int? checkedReputation = reputation <= 0 || reputation > MaxReputation || reputation % 50 != 0 ? null : reputation;

        return new ServerClubFields(checkedReputation, balanceGbp, ordinals == null ? null : ReadRivals(data, p, end, ordinals));
    }

    private static List<ClubRivalry>? ReadRivals(ReadOnlySpan<byte> data, int reputationAt, int end, IReadOnlyDictionary<uint, uint> ordinals)
    {
        // This skips the two reputation bytes and 13 further bytes, then three count-prefixed
        // lists of four-byte entries.
        var p = reputationAt + 2 + ServerAfterReputation;
        for (int k = 0; k < 3; k++)
        {
            if (p >= end) return null;
            p += 1 + 4 * data[p];
        }

        if (p >= end) return null;
        var count = data[p];
        var first = p + 1;
        // The whole list must fit before the next record, or no rivals are read.
        if (first + ServerRelationshipEntry * count > end) return null;

        var rivals = new List<ClubRivalry>();
        for (int k = 0; k < count; k++)
        {
            var entry = first + ServerRelationshipEntry * k;
            // Every relationship entry ends in 0xFF. One entry without it rejects the whole list,
            // not just that entry.
            if (data[entry + 15] != 0xFF) return null;

            // The entry's first four bytes are an ordinal, turned into a club id through the
            // client's ordinals. Rivals the client table lacks are dropped.
            if (data[entry + 10] == 1 && data[entry + 11] == RivalryType && ordinals.TryGetValue(ReadU32(data, entry), out var rival))
                rivals.Add(new ClubRivalry(rival, data[entry + 12], data[entry + 8], data[entry + 14] == 2));
        }

        // An empty list means the list was read and held no rivalry. Null means it couldn't be
        // read.
        return rivals;
    }

    private static bool TrySkipName(ReadOnlySpan<byte> data, ref int p, int end)
    {
        if (p + 4 > end) return false;
        var length = (int)ReadU32(data, p);
        if (length is < 1 or > MaxNameLength || p + 4 + length > end) return false;
        p += 4 + length;
        return true;
    }

    /// <summary>The decoded text, or null when it isn't well-formed, holds a control character or has no letter.</summary>
    private static string? ReadText(ReadOnlySpan<byte> data, int offset, int length)
    {
        string text;
        try
        {
            // A decoding failure throws DecoderFallbackException, which derives from
            // ArgumentException.
            text = StrictUtf8.GetString(data.Slice(offset, length));
        }
        catch (ArgumentException)
        {
            return null;
        }

        var hasLetter = false;
        foreach (var c in text)
        {
            if (char.IsControl(c)) return null;
            if (char.IsLetter(c)) hasLetter = true;
        }

        return hasLetter ? text : null;
    }

    /// <summary>
    /// Little-endian, as every multi-byte field here is read.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) =>
        data[offset] | (uint)data[offset + 1] << 8 | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24;

    private readonly record struct ServerClubFields(int? Reputation, int? BalanceGbp, IReadOnlyList<ClubRivalry>? Rivals = null);
}
