/*
 * Reads table 11 of the client database and, for each record whose slot the caller accepts as a
 * nation, produces a placement, foreign-player rules and agreement memberships. Read locates the
 * table and walks its trailers through DatTableIndex to get record spans and an ordinal-to-id map.
 * Each body then goes to TryParse. The variable part has no fixed start, so TryParse tries many
 * offsets, and TryParseAt, TryParseItems and TryDate reject implausible values so that false
 * starts fail. Nation slots inside items are resolved through the map, while agreement country
 * values are kept as read.
 */
namespace FMDatabase;

// Each record in DAT type 11 table of client_db.dat holds a byte-counted list of {u32 nation, u8 tax}
// pairs, two generic item lists, a count-prefixed list of {u32 country, DAYI start, DAYI end} and
// up to 24 trailing bytes.
public static class NationForeignRules {
    public const int EuropeanUnionAgreement = 0;
    public const int EuropeanEconomicAreaAgreement = 1;
    public const int EftaAgreement = 5;

    /// <summary>
    /// Marks an absent field. AddRules turns it into null, and TryParseItems counts the fields that
    /// differ from it.
    /// </summary>
    private const uint Unset = 0xFFFF_FFFF;
    private const int ItemSize = 28;
    private const int AgreementSize = 12;
    private const int TailLimit = 24;
    /// <summary>
    /// Bounds of the offset scan in TryParse. The end is exclusive and is also clipped to the body
    /// length.
    /// </summary>
    private const int SearchStart = 12;
    private const int SearchEnd = 200;
    private const int ContinentOffset = 14;
    private const int RegionOffset = 18;
    private const int EconomicTierOffset = 30;

    private readonly record struct RawItem(
        uint Nation,
        uint Continent,
        uint ExcludedNation,
        uint Region,
        uint Agreement,
        DateOnly? Start,
        DateOnly? End);

    private readonly record struct ParsedRecord(
        List<RawItem> Nefr,
        List<RawItem> Nnfr,
        List<(int Country, DateOnly? Start, DateOnly? End)> Agreements);

    public static NationForeignRuleSet Read(MappedFile clientDb, Func<int, bool> isKnownNation)
    {
        ArgumentNullException.ThrowIfNull(clientDb);
        ArgumentNullException.ThrowIfNull(isKnownNation);

        var data = clientDb.Span;
        // A file without table 11 yields an empty set rather than an error.
        if (DatTableIndex.Section(data, 11) is not { } table)
        {
            return NationForeignRuleSet.Empty;
        }

        var trailers = DatTableIndex.Walk(data, table);
        var ordinalToId = DatTableIndex.OrdinalToId(trailers);
        var rules = new List<NationForeignRule>();
        var agreements = new List<NationAgreementMembership>();
        var placements = new List<NationPlacement>();
        foreach (var (slot, start, end) in DatTableIndex.Spans(trailers))
        {
            var id = (int)slot;
            // The slot number is used directly as the nation id. Records rejected here contribute
            // nothing, not even a placement.
            if (id <= 0 || !isKnownNation(id))
            {
                continue;
            }

            var body = data[start..end];
            // The placement needs 22 bytes: continent at 14 and region at 18, four bytes each. The
            // tier byte at 30 is kept only when it is 1 to 5, otherwise it is null. The placement
            // is added even if TryParse later fails.
            if (body.Length >= ContinentOffset + 8)
            {
                placements.Add(new NationPlacement(id,
                    (int)DatTableIndex.ReadU32(body, ContinentOffset),
                    (int)DatTableIndex.ReadU32(body, RegionOffset),
                    body.Length > EconomicTierOffset && body[EconomicTierOffset] is > 0 and <= 5
                        ? body[EconomicTierOffset] : null));
            }

            // A record with no valid layout at any offset still keeps the placement added above.
            if (!TryParse(body, out var parsed))
            {
                continue;
            }

            AddRules(rules, id, NationTreatmentList.Nefr, parsed.Nefr, ordinalToId);
            AddRules(rules, id, NationTreatmentList.Nnfr, parsed.Nnfr, ordinalToId);
            foreach (var agreement in parsed.Agreements)
            {
                agreements.Add(new NationAgreementMembership(id, agreement.Country, agreement.Start, agreement.End));
            }
        }

        return new NationForeignRuleSet(rules, agreements, placements);
    }

    private static void AddRules(
        List<NationForeignRule> into,
        int nationId,
        NationTreatmentList list,
        List<RawItem> items,
        Dictionary<uint, uint> ordinalToId)
    {
        // The index stored with each rule is its position in the list, so the file order stays
        // recoverable.
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            into.Add(new NationForeignRule(
                nationId,
                list,
                index,
                Resolve(item.Nation, ordinalToId),
                item.Continent == Unset ? null : (int)item.Continent,
                Resolve(item.ExcludedNation, ordinalToId),
                item.Region == Unset ? null : (int)item.Region,
                item.Agreement == Unset ? null : (int)item.Agreement,
                item.Start,
                item.End));
        }
    }

    /// <summary>
    /// Both Unset and an ordinal missing from the map give null, so callers cannot tell the two
    /// apart.
    /// </summary>
    private static int? Resolve(uint slot, Dictionary<uint, uint> ordinalToId) =>
        slot == Unset ? null : ordinalToId.TryGetValue(slot, out var id) ? (int)id : null;

    // Every start offset in the search window is tried; the match leaving the shortest tail wins.
    private static bool TryParse(ReadOnlySpan<byte> body, out ParsedRecord parsed)
    {
        parsed = default;
        var best = int.MaxValue;
        var found = false;
        // For a 150-byte body, offsets 12 to 149 are tried. A later match replaces the current one
        // only with a strictly smaller tail, so on a tie the earliest offset wins.
        for (var offset = SearchStart; offset < Math.Min(body.Length, SearchEnd); offset++)
        {
            if (TryParseAt(body, offset, out var candidate, out var tail) && tail < best)
            {
                parsed = candidate;
                best = tail;
                found = true;
            }
        }

        return found;
    }

    private static bool TryParseAt(
        ReadOnlySpan<byte> body,
        int start,
        out ParsedRecord parsed,
        out int tail)
    {
        parsed = default;
        tail = 0;
        var offset = start;

        if (offset >= body.Length)
        {
            return false;
        }

        // The first byte counts five-byte {nation, tax} pairs, at most 8. They are only checked
        // (nation at most 200, tax 1 to 100) and skipped, never stored.
        var locations = body[offset++];
        if (locations > 8)
        {
            return false;
        }

        for (var index = 0; index < locations; index++)
        {
            if (offset + 5 > body.Length)
            {
                return false;
            }

            var nation = DatTableIndex.ReadU32(body, offset);
            var tax = body[offset + 4];
            if (nation > 200 || tax > 100 || tax == 0)
            {
                return false;
            }

            offset += 5;
        }

        if (!TryParseItems(body, ref offset, out var nefr) ||
            !TryParseItems(body, ref offset, out var nnfr))
        {
            return false;
        }

        if (offset + 4 > body.Length)
        {
            return false;
        }

        var agreementCount = DatTableIndex.ReadU32(body, offset);
        offset += 4;
        // Checking the count and the full 12-byte-per-entry size before the loop means no entry
        // read can run past the body.
        if (agreementCount > 60 || offset + AgreementSize * (int)agreementCount > body.Length)
        {
            return false;
        }

        var agreements = new List<(int Country, DateOnly? Start, DateOnly? End)>((int)agreementCount);
        for (var index = 0; index < agreementCount; index++)
        {
            var agreementOffset = offset + AgreementSize * index;
            var country = DatTableIndex.ReadU32(body, agreementOffset);
            if (country > 200 ||
                !TryDate(body, agreementOffset + 4, out var agreementStart) ||
                !TryDate(body, agreementOffset + 8, out var agreementEnd))
            {
                return false;
            }

            agreements.Add(((int)country, agreementStart, agreementEnd));
        }

        offset += AgreementSize * (int)agreementCount;
        // The tail is the number of bytes left after the agreements and must be 0 to 24. Example:
        // a 100-byte body whose parse ends at offset 90 gives tail 10, which is accepted.
        tail = body.Length - offset;
        if (tail is < 0 or > TailLimit)
        {
            return false;
        }

        parsed = new ParsedRecord(nefr, nnfr, agreements);
        return true;
    }

    private static bool TryParseItems(ReadOnlySpan<byte> body, ref int p, out List<RawItem> items)
    {
        items = [];
        if (p + 4 > body.Length)
        {
            return false;
        }

        var count = DatTableIndex.ReadU32(body, p);
        p += 4;
        // The cap of 300 keeps the int cast and size check from overflowing. Example: count 2 read
        // at p = 40 places the items at 44 and 72, and p ends at 100.
        if (count > 300 || p + ItemSize * (int)count > body.Length)
        {
            return false;
        }

        items = new List<RawItem>((int)count);
        for (var index = 0; index < count; index++)
        {
            var offset = p + ItemSize * index;
            var nation = DatTableIndex.ReadU32(body, offset);
            var continent = DatTableIndex.ReadU32(body, offset + 4);
            var excludedNation = DatTableIndex.ReadU32(body, offset + 8);
            var region = DatTableIndex.ReadU32(body, offset + 12);
            var agreement = DatTableIndex.ReadU32(body, offset + 16);

            // An item with more than three of its five fields set fails the whole candidate
            // offset, which helps reject misaligned starts.
            var specified = 0;
            foreach (var value in new[] { nation, continent, excludedNation, region, agreement })
            {
                if (value != Unset)
                {
                    specified++;
                }
            }

            // Any invalid date fails the candidate. Dates that pass TryDate but carry no value are
            // stored as null.
            if (specified > 3 ||
                !TryDate(body, offset + 20, out var start) ||
                !TryDate(body, offset + 24, out var end))
            {
                return false;
            }

            items.Add(new RawItem(nation, continent, excludedNation, region, agreement, start, end));
        }

        p += ItemSize * (int)count;
        return true;
    }

    private static bool TryDate(ReadOnlySpan<byte> body, int offset, out DateOnly? value)
    {
        value = null;
        if (offset + 4 > body.Length)
        {
            return false;
        }

        // Reads a little-endian u16 day-of-year followed by a little-endian u16 year.
        int day = body[offset] | (body[offset + 1] << 8);
        int year = body[offset + 2] | (body[offset + 3] << 8);
        if (day is < 1 or > 366 || year is < 1850 or > 2200)
        {
            return false;
        }

        // Day 1 of 1900 is accepted but left null, read as no date.
        if (day == 1 && year == 1900)
        {
            return true;
        }

        // Day 366 in a non-leap year passes the range check above but is stored as null instead of
        // rolling into the next year.
        if (day > (DateTime.IsLeapYear(year) ? 366 : 365))
        {
            return true;
        }

        // Example: day 32 of 2001 is January 1 plus 31 days, which is February 1, 2001.
        value = new DateOnly(year, 1, 1).AddDays(day - 1);
        return true;
    }
}
