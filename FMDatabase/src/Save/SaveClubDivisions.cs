using System.Buffers.Binary;
using FMDatabase.Changeset;

namespace FMDatabase.Save;

/// <summary>
/// Reads the competitions this save knows, and the sides in each of them,
/// out of the table sections the saved file carries.
///
/// Each section names its competition in its header, declares a team count
/// after a <c>PLoN</c> field, and lists the table's codes in rows. The clubs
/// found near the declaration are the candidates; codes are matched to
/// candidates by order across all tables at once.
/// </summary>
public static partial class SaveClubDivisions
{
    /// <summary>
    /// How many bytes after a declaration are searched for club identifiers.
    /// </summary>
    public const int CandidateWindow = 8 * 1024;

    /// <summary>
    /// How far into a section its keyed header fields are searched for.
    /// </summary>
    private const int HeaderWindow = 512;

    /// <summary>
    /// The largest team count a table row opener is trusted with.
    /// </summary>
    public const int MaxTeams = 40;

    private const int RowHeaderLength = 23;

    /// <summary>
    /// Candidates also accepts this value as the kind byte after a club identifier.
    /// </summary>
    private const int EntryStride = 17;

    /// <summary>
    /// How far the reader searches for the next row once one has closed.
    /// </summary>
    private const int RowSearchWindow = 4096;

    /// <summary>
    /// What it costs to place two matched clubs in one arrangement when their
    /// code-to-position offsets differ, in units of the benefit of keeping one
    /// club.
    /// </summary>
    private const double BreakCost = 0.618;

    /// <summary>
    /// Sections longer than this are not read as tables.
    /// </summary>
    public const int MaxSectionBytes = 32 * 1024 * 1024;

    private static ReadOnlySpan<byte> SectionMarker => [0x03, 0x01, (byte)'t', (byte)'a', (byte)'d', (byte)'.'];

    private static ReadOnlySpan<byte> FirstField => "eytf"u8;

    private static ReadOnlySpan<byte> CompetitionField => "pmoc"u8;

    private static ReadOnlySpan<byte> TeamCountField => "PLoN"u8;

    private static ReadOnlySpan<byte> HistoryEndField => "csdn"u8;

    public static IReadOnlyList<SaveDivision> Read(MappedFile save, IReadOnlySet<uint> knownClubs) =>
        ReadWithCandidates(save, knownClubs).Divisions;

    /// <summary>
    /// Reads the divisions and, alongside them, every candidate each table
    /// was matched against.
    /// </summary>
    public static (IReadOnlyList<SaveDivision> Divisions, IReadOnlyDictionary<uint, IReadOnlyList<uint>> TableCandidates) ReadWithCandidates(
        MappedFile save,
        IReadOnlySet<uint> knownClubs)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(knownClubs);

        var accepted = new List<LeagueTable>();
        // Every section is scanned, but only the first of a competition is taken.
        var taken = new HashSet<uint>();
        var tableCandidates = new Dictionary<uint, IReadOnlyList<uint>>();

        foreach (var (start, length) in Sections(save))
        {
            // This is the same bound as MaxSectionBytes. It also keeps the int casts below from
            // overflowing.
            if (length is > 32L * 1024 * 1024)
            {
                continue;
            }

            var data = save.Slice(start, (int)length);
            var competition = CompetitionOf(data);
            // A competition is marked taken only once its table is accepted below. So a later
            // section of the same competition is still tried when an earlier one yields no table.
            if (competition is null || taken.Contains(competition.Value))
            {
                continue;
            }

            // A section without a team count declaration carries no division.
            var site = DeclarationSite(save.MemorySlice(start, (int)length), data);
            if (site is null)
            {
                continue;
            }

            var candidates = Candidates(data, site.Value, knownClubs);
            if (candidates.Count == 0)
            {
                continue;
            }

            // The table's candidate clubs, sorted — what a row is matched against.
            var candidateList = candidates.Order().ToList();
            var codes = TableCodes(data);
            if (codes is null)
            {
                continue;
            }

            taken.Add(competition.Value);
            accepted.Add(new LeagueTable(competition.Value, codes, candidateList));
            tableCandidates[competition.Value] = candidates;
        }

        // BinarySearch in ResolveCodes needs the known clubs in ascending order.
        var known = knownClubs.Order().ToArray();
        var named = ResolveCodes(accepted, known);

        var divisions = new List<SaveDivision>(accepted.Count);
        foreach (var table in accepted)
        {
            var clubs = new List<uint>(table.Codes.Count);
            foreach (var code in table.Codes)
            {
                if (named.TryGetValue(code, out var club))
                {
                    clubs.Add(club);
                }
            }

            // A table with no named codes is dropped. The team count stays the table's full code
            // count, so a partly named division still shows how many clubs are missing.
            if (clubs.Count > 0)
            {
                divisions.Add(new SaveDivision(table.Competition, clubs, table.Codes.Count));
            }
        }

        return (divisions, tableCandidates);
    }

    /// <summary>
    /// Flattens divisions into the club → competition map the write path
    /// consumes. A club two divisions both name keeps the first.
    /// </summary>
    public static Dictionary<uint, uint> ToClubDivisions(
        IEnumerable<SaveDivision> divisions,
        Func<SaveDivision, bool>? accept = null)
    {
        ArgumentNullException.ThrowIfNull(divisions);

        var clubDivision = new Dictionary<uint, uint>();
        foreach (var division in divisions)
        {
            if (accept is null || accept(division))
            {
                foreach (var club in division.Clubs)
                {
                    // TryAdd keeps the first division that names a club.
                    clubDivision.TryAdd(club, division.CompetitionId);
                }
            }
        }

        return clubDivision;
    }

    /// <summary>
    /// Connects each table code to a club by order: codes and clubs are both
    /// ascending, so the answer is the arrangement that keeps the most
    /// candidates in increasing order across every table at once, with a
    /// penalty wherever the offset between code and club position changes.
    /// A code is named only where exactly one of its matches lies on a
    /// maximal arrangement.
    /// </summary>
    public static Dictionary<uint, uint> ResolveCodes(
        IReadOnlyList<LeagueTable> tables,
        IReadOnlyList<uint> clubsAscending)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(clubsAscending);

        // Every occurrence of every code, across every table.
        var occurrences = new List<(uint Code, int Table)>();
        for (var t = 0; t < tables.Count; t++)
        {
            foreach (var code in tables[t].Codes)
            {
                occurrences.Add((code, t));
            }
        }

        // After this sort, "earlier occurrence" means "smaller code". That is what lets the chains
        // below pair ascending codes with ascending clubs.
        occurrences.Sort(static (a, b) => a.Code.CompareTo(b.Code));

        // Every matchable occurrence, grouped by the occurrence it belongs to,
        // with its club's position in the known clubs and the offset between
        // code and that position.
        var matches = new List<(int Code, uint Club, int ClubIndex, long Delta)>();
        // Occurrence i's matches run from codeStart[i] up to codeStart[i + 1]. The extra last slot
        // closes the final run, and the g pass reads it for the last occurrence.
        var codeStart = new int[occurrences.Count + 1];
        for (var codeIndex = 0; codeIndex < occurrences.Count; codeIndex++)
        {
            codeStart[codeIndex] = matches.Count;

            foreach (var candidate in tables[occurrences[codeIndex].Table].Candidates)
            {
                var index = BinarySearch(clubsAscending, candidate);
                if (index >= 0)
                {
                    // The offset is code minus club position, worked out in long so it never
                    // wraps. Code 105 matched at position 3 gives 102; code 106 at position 4
                    // gives 102 again, so the two chain with no penalty.
                    matches.Add((codeIndex, candidate, index, occurrences[codeIndex].Code - index));
                }
            }
        }

        codeStart[occurrences.Count] = matches.Count;

        // f[m]: the best arrangement ending at match m, over matches of
        // earlier occurrences only.
        var f = new double[matches.Count];
        for (var walk = 0; walk < matches.Count; walk++)
        {
            var best = 1d;
            // Only matches of strictly earlier occurrences are chained, so two matches of one code
            // never sit in the same arrangement. The club position must also rise.
            for (var before = 0; before < codeStart[matches[walk].Code]; before++)
            {
                if (matches[before].ClubIndex < matches[walk].ClubIndex)
                {
                    // A matching offset adds a full 1. A changed offset adds 1 - 0.618 = 0.382, so
                    // a chain of three with one break scores 2.382 instead of 3.
                    var guess = f[before] + 1d - (matches[before].Delta == matches[walk].Delta ? 0d : BreakCost);
                    if (guess > best)
                    {
                        best = guess;
                    }
                }
            }

            f[walk] = best;
        }

        // g[m]: the best arrangement starting at match m, over matches of
        // later occurrences only.
        var g = new double[matches.Count];
        for (var walk = matches.Count - 1; walk >= 0; walk--)
        {
            var best = 1d;
            for (var after = codeStart[matches[walk].Code + 1]; after < matches.Count; after++)
            {
                if (matches[after].ClubIndex > matches[walk].ClubIndex)
                {
                    var guess = g[after] + 1d - (matches[after].Delta == matches[walk].Delta ? 0d : BreakCost);
                    if (guess > best)
                    {
                        best = guess;
                    }
                }
            }

            g[walk] = best;
        }

        // No single arrangement can keep more than this.
        var maximumKept = 0d;
        for (var i = 0; i < matches.Count; i++)
        {
            // f and g both count the match itself, hence the minus one. For example, f = 3 and g =
            // 2 describe an arrangement keeping 4.
            maximumKept = Math.Max(maximumKept, f[i] + g[i] - 1d);
        }

        var answers = new Dictionary<uint, (uint Club, int ClubIndex)>(occurrences.Count);
        for (var codeIndex = 0; codeIndex < occurrences.Count; codeIndex++)
        {
            var first = -1;
            var bestCoverage = double.MinValue;
            var secondCoverage = double.MinValue;
            for (var i = codeStart[codeIndex]; i < codeStart[codeIndex + 1]; i++)
            {
                var coverage = f[i] + g[i] - 1d;
                if (coverage > bestCoverage) { secondCoverage = bestCoverage; bestCoverage = coverage; first = i; }
                else if (coverage > secondCoverage) { secondCoverage = coverage; }
            }

            // Only an occurrence whose best match is on a maximal arrangement,
            // and whose other matches are not, is named.
            if (first >= 0 && Math.Abs(bestCoverage - maximumKept) < 1E-9 && secondCoverage < maximumKept - 1E-9)
            {
                // Answers are keyed by code, so when a code occurs in several tables the last
                // named occurrence wins.
                answers[occurrences[codeIndex].Code] = (matches[first].Club, matches[first].ClubIndex);
            }
        }

        DropContradictions(answers);

        var named = answers.ToDictionary(static a => a.Key, static a => a.Value.Club);
        NameTheLastOneStanding(tables, named);
        return named;
    }

    /// <summary>
    /// Drops every code that shares its club with another code, and both
    /// codes of every adjacent pair whose club order runs against the code
    /// order.
    /// </summary>
    private static void DropContradictions(Dictionary<uint, (uint Club, int ClubIndex)> answers)
    {
        var written = new HashSet<uint>();
        // Item1 is the club. Every code in a group of two or more is dropped, not all but one.
        foreach (var club in answers.GroupBy(static a => a.Value.Item1).Where(static g => g.Count() > 1))
        {
            written.UnionWith(club.Select(static a => a.Key));
        }

        var ordered = answers.OrderBy(static a => a.Key).ToList();
        for (var i = 0; i + 1 < ordered.Count; i++)
        {
            // Only neighbours in code order are compared, and equal positions count as running
            // against the order.
            if (ordered[i].Value.Item2 >= ordered[i + 1].Value.Item2)
            {
                written.Add(ordered[i].Key);
                written.Add(ordered[i + 1].Key);
            }
        }

        // Codes are removed only after both checks have read the full set, so dropping one code
        // does not change which pairs count as adjacent.
        foreach (var code in written)
        {
            answers.Remove(code);
        }
    }

    /// <summary>
    /// Names a table's single unnamed code when exactly one of its candidates
    /// is still unclaimed, unless another table with unnamed codes also lists
    /// that candidate.
    /// </summary>
    private static void NameTheLastOneStanding(
        IReadOnlyList<LeagueTable> tables,
        Dictionary<uint, uint> named)
    {
        var claimed = named.Values.ToHashSet();
        // This is computed once before the loop; only the Clear below changes it afterwards.
        var unnamed = tables.Select(t => t.Codes.Where(c => !named.ContainsKey(c)).ToList()).ToList();
        for (var t = 0; t < tables.Count; t++)
        {
            if (unnamed[t].Count != 1)
            {
                continue;
            }

            var remaining = tables[t].Candidates.Where(c => !claimed.Contains(c)).ToList();
            if (remaining.Count != 1)
            {
                continue;
            }

            var shared = false;
            for (var o = 0; o < tables.Count && !shared; o++)
            {
                shared = o != t && unnamed[o].Count > 0 && tables[o].Candidates.Contains(remaining[0]);
            }

            if (shared)
            {
                continue;
            }

            named[unnamed[t][0]] = remaining[0];
            // Claiming the club keeps a later table from taking it too.
            claimed.Add(remaining[0]);
            // Clearing marks this table as fully named, so it no longer blocks a later table in
            // the shared check.
            unnamed[t].Clear();
        }
    }

    /// <summary>
    /// Every section's offset and length within the save, in file order.
    /// A section opens with <c>[03][01]tad.</c>, and its length runs from
    /// its own start to the next one's, or to the end of the file.
    /// </summary>
    private static IReadOnlyList<(long Start, long Length)> Sections(MappedFile save)
    {
        var starts = new List<long>();
        foreach (var window in save.Windows(SectionMarker.Length))
        {
            var haystack = window.Bytes.Span;
            var index = 0;
            while (index < window.ScanLength)
            {
                var found = haystack[index..].IndexOf(SectionMarker);
                if (found < 0 || index + found >= window.ScanLength)
                {
                    break;
                }

                starts.Add(window.Start + index + found);
                index += found + 1;
            }
        }

        var sections = new List<(long Start, long Length)>(starts.Count);
        for (var index = 0; index < starts.Count; index++)
        {
            // The last section runs to the end of the file.
            var end = index + 1 < starts.Count ? starts[index + 1] : save.Length;
            sections.Add((starts[index], end - starts[index]));
        }

        return sections;
    }

    /// <summary>
    /// The competition id of a section: the typed value after the first
    /// <c>pmoc</c> field that follows an <c>eytf</c> field within the
    /// section's header.
    /// </summary>
    private static uint? CompetitionOf(ReadOnlySpan<byte> section)
    {
        var header = section[..Math.Min(HeaderWindow, section.Length)];
        var first = header.IndexOf(FirstField);
        if (first < 0)
        {
            return null;
        }

        // The search starts at the eytf field, so a pmoc that comes before it is ignored.
        var competition = header[first..].IndexOf(CompetitionField);
        if (competition < 0)
        {
            return null;
        }

        var position = first + competition + CompetitionField.Length;
        try
        {
            // The reader is given only the header bytes, so the value must end within
            // HeaderWindow.
            var value = new TypedValueReader(section[..header.Length].ToArray()) { Position = position }.Read();
            return value.Kind is TypedValueKind.None or TypedValueKind.String ? null : (uint)value.Number;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentOutOfRangeException)
        {
            // A section that is not a readable table is simply not read as one.
            return null;
        }
    }

    /// <summary>
    /// The position just past the first <c>PLoN</c> field whose typed value
    /// is a count from 4 to 128.
    /// </summary>
    private static int? DeclarationSite(ReadOnlyMemory<byte> section, ReadOnlySpan<byte> data)
    {
        var offset = 0;
        var found = data.IndexOf(TeamCountField);
        while (found >= 0)
        {
            var position = offset + found + TeamCountField.Length;
            try
            {
                // Unlike in CompetitionOf, this reader sees the whole section, so the value may
                // run to the section's end.
                var reader = new TypedValueReader(section) { Position = position };
                var count = reader.Read();
                // This accepts counts up to 128, while TableCodes only opens tables of 4 to
                // MaxTeams rows.
                if (count.Kind is not (TypedValueKind.None or TypedValueKind.String) &&
                    count is { Number: >= 4 and <= 128 })
                {
                    // The site returned lies past the count value itself, not just past the field
                    // name.
                    return reader.Position;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or ArgumentOutOfRangeException)
            {
                // Not a typed value after a PLoN marker: keep looking.
            }

            offset += found + 1;
            // found is relative to the slice, and offset turns it back into a section position.
            // Stepping one byte past each hit means every later field is still found.
            found = data[offset..].IndexOf(TeamCountField);
        }

        return null;
    }

    /// <summary>
    /// The club identifiers inside the declaration's window, in file
    /// order, filtered to clubs the save knows and deduplicated. The window
    /// ends at a <c>csdn</c> field when one follows within reach.
    /// </summary>
    private static List<uint> Candidates(ReadOnlySpan<byte> section, int site, IReadOnlySet<uint> knownClubs)
    {
        var window = section[site..Math.Min(section.Length, site + CandidateWindow)];
        var end = window.IndexOf(HistoryEndField);
        if (end >= 0)
        {
            window = window[..end];
        }

        var ordered = new List<uint>();
        var seen = new HashSet<uint>();
        // Every byte offset is tried for this shape: a 4-byte little-endian identifier, then 0x01,
        // then a kind byte of 0x01 or EntryStride. So at least six bytes must remain.
        for (var offset = 0; offset + sizeof(uint) + 2 <= window.Length; offset++)
        {
            if (window[offset + sizeof(uint)] != 0x01)
            {
                continue;
            }

            var kind = window[offset + sizeof(uint) + 1];
            if (kind != 0x01 && kind != EntryStride)
            {
                continue;
            }

            var value = ReadU32(window, offset);
            // The first sighting fixes a club's place in the order, and later repeats are ignored.
            if (knownClubs.Contains(value) && seen.Add(value))
            {
                ordered.Add(value);
            }
        }

        return ordered;
    }

    /// <summary>
    /// A league table's codes in file order: a table opens
    /// <c>[01][teams][00]</c> with its first row's code, and each further
    /// row is the next one found to close, until the table holds as many
    /// distinct codes as it declares teams.
    /// </summary>
    private static List<uint>? TableCodes(ReadOnlySpan<byte> section)
    {
        for (var offset = 0; offset + 3 <= section.Length; offset++)
        {
            // A table opener is 0x01, then a team count byte, then 0x00, with the first row's code
            // right after it.
            if (section[offset] != 0x01 || section[offset + 2] != 0)
            {
                continue;
            }

            var teams = section[offset + 1];
            // The floor keeps short runs from passing for a table's opener.
            if (teams is < 4 or > MaxTeams)
            {
                continue;
            }

            var rowEnd = RowEnd(section, offset + 3, teams, true);
            if (rowEnd is null)
            {
                continue;
            }

            var end = rowEnd.Value;
            var rows = new List<uint>(teams) { ReadU32(section, offset + 3) };
            while (rows.Count < teams)
            {
                var opener = -1;
                var searchEnd = Math.Min(section.Length, end + RowSearchWindow);
                for (var at = end; at < searchEnd; at++)
                {
                    if (RowEnd(section, at, teams, false) is { } found)
                    {
                        opener = at;
                        end = found;
                        break;
                    }
                }

                if (opener < 0)
                {
                    break;
                }

                var code = ReadU32(section, opener);
                // A repeated code ends this attempt, and the outer loop then tries openers further
                // on.
                if (rows.Contains(code))
                {
                    break;
                }

                rows.Add(code);
            }

            // A table that falls short is discarded, and scanning resumes at the next byte.
            if (rows.Count == teams)
            {
                return rows;
            }
        }

        return null;
    }

    /// <summary>
    /// The index of <paramref name="value"/> in an ascending list, or -1.
    /// </summary>
    private static int BinarySearch(IReadOnlyList<uint> sorted, uint value)
    {
        var low = 0;
        var high = sorted.Count - 1;
        while (low <= high)
        {
            // Adding as uint keeps low + high from overflowing int.
            var middle = (int)(((uint)low + (uint)high) >> 1);
            if (sorted[middle] < value)
            {
                low = middle + 1;
            }
            else if (sorted[middle] > value)
            {
                high = middle - 1;
            }
            else
            {
                return middle;
            }
        }

        return -1;
    }

    private static uint ReadU32(ReadOnlySpan<byte> data, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, sizeof(uint)));

    public sealed record LeagueTable(uint Competition, IReadOnlyList<uint> Codes, IReadOnlyList<uint> Candidates);
}
