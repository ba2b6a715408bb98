using System.Buffers.Binary;

namespace FMDatabase.Save
{
    /// <summary>
    /// Reads the appearance log a save keeps for each person. The log holds the teams the person
    /// was in the squad of and, per team and year, one record per match: its band, its kind, the
    /// share of it played and its date.
    ///
    /// An entry may first hold the representative teams' caps records and the club results by
    /// row, ahead of the log. Those are read too where the entry's rows can be walked through.
    /// </summary>
    public static class SaveAppearanceLogReader
    {
        /// <summary>The representative teams' row count of the stock database.</summary>
        public const int DefaultNationTeams = 502;
        const int MaxEntries = 50;
        const int SearchLength = 50331648;
        const int MinimumPersons = 100;
        const int MaxTeamPlayers = 20000;

        /// <summary>Totals a decoded log per person, club, band and kind: the matches, those played,
        /// the minutes available and played, and the first date played. With a game date given,
        /// only matches within the 365 days before it are counted.</summary>
        public static IReadOnlyList<AppearanceSummary> Summarise(
            IReadOnlyDictionary<uint, IReadOnlyList<AppearanceLogClub>> log,
            Func<uint, uint?> resolveRow, Func<uint, uint?> clubOfCode, DateOnly? gameDate)
        {
            ArgumentNullException.ThrowIfNull(log);
            ArgumentNullException.ThrowIfNull(resolveRow);
            ArgumentNullException.ThrowIfNull(clubOfCode);
            var since = gameDate?.AddDays(-365);
            var games = new Dictionary<(uint, uint, int, int), AppearanceSummary>();
            foreach (var (codeRow, card) in log)
            {
                // People whose row does not resolve are dropped.
                if (resolveRow(codeRow) is not { } person)
                {
                    continue;
                }
                foreach (var application in card)
                {
                    // Teams with no club are dropped.
                    if (clubOfCode(application.TeamCode) is not { } club)
                    {
                        continue;
                    }
                    foreach (var m in application.Matches)
                    {
                        // The cut day itself is excluded. With a game date of 30 June 2024, the
                        // cut is 1 July 2023, so only matches from 2 July 2023 are counted.
                        if (since is { } cut && m.Date <= cut)
                        {
                            continue;
                        }
                        var key = (person, club, m.Band, m.Kind);
                        var game = games.GetValueOrDefault(key, new AppearanceSummary(person, club, m.Band, m.Kind, 0, 0, 0, 0, null));
                        // A match counts as played where any share was played, and only played
                        // matches set FirstPlayed. Minutes are summed for every match.
                        var played = m.PlayedPercent > 0;
                        games[key] = game with
                        {
                            Matches = game.Matches + 1,
                            Played = game.Played + (played ? 1 : 0),
                            MinutesAvailable = game.MinutesAvailable + m.MinutesAvailable,
                            MinutesPlayed = game.MinutesPlayed + m.MinutesPlayed,
                            FirstPlayed = played && (game.FirstPlayed is not { } first || m.Date < first)
                                ? m.Date : game.FirstPlayed
                        };
                    }
                }
            }
            return [.. games.Values];
        }

        /// <summary>The bytes an entry begins with.</summary>
        static ReadOnlySpan<byte> EntryMarker => [3, 1, 116, 97, 100, (byte)'.', (byte)'#', 0];
        /// <summary>The bytes a following section begins with.</summary>
        static ReadOnlySpan<byte> SectionMarker => [3, 1, 116, 97, 100, (byte)'.'];

        /// <summary>Reads the appearance log alone, or null where no entry is found.</summary>
        public static IReadOnlyDictionary<uint, IReadOnlyList<AppearanceLogClub>>? Read(MappedFile save)
            => ReadEntry(save, DefaultNationTeams, null, null)?.Appearances;

        /// <summary>Reads the first entry found that decodes, with its caps records and club results
        /// where they can be walked through.</summary>
        /// <param name="save">The save, which can be many gigabytes</param>
        /// <param name="nationTeams">The representative teams' row count</param>
        /// <param name="clubRows">The club rows expected before the log, where known</param>
        /// <param name="gameDate">The save's in-game date, used to place the caps records' years</param>
        public static UsedPlayerData? ReadEntry(MappedFile save,
            int nationTeams = DefaultNationTeams, int? clubRows = null, DateOnly? gameDate = null)
        {
            ArgumentNullException.ThrowIfNull(save);
            // Each candidate is read within a window of at most SearchLength bytes; the search moves
            // past a failed one rather than stopping.
            foreach (var start in Candidates(save))
            {
                // atImageEnd tells the walk whether the slice's end is the save's end or only the
                // window's.
                var length = (int)Math.Min(SearchLength, save.Length - start);
                if (Parse(save.Slice(start, length), start + length == save.Length, nationTeams, clubRows, gameDate) is { } log)
                {
                    return log;
                }
            }
            return null;
        }

        /// <summary>Every offset in the save where the entry marker occurs, in file order.</summary>
        static IEnumerable<long> Candidates(MappedFile save)
        {
            var found = new List<long>();
            foreach (var window in save.Windows(EntryMarker.Length))
            {
                var span = window.Bytes.Span;
                var index = 0;
                // Only matches starting before ScanLength are recorded from this window. Stepping
                // one byte past each match lets overlapping markers be found.
                while (index < window.ScanLength &&
                    span[index..].IndexOf(EntryMarker) is var at and >= 0 &&
                    index + at < window.ScanLength)
                {
                    found.Add(window.Start + index + at);
                    index += at + 1;
                }
            }
            return found;
        }

        /// <summary>Decodes an entry up to the first section marker after its own. The sized walk is
        /// tried first; failing that, the log is looked for at each offset, and the first walk that
        /// reads enough people decides the result.</summary>
        static UsedPlayerData? Parse(ReadOnlySpan<byte> entry, bool atImageEnd,
            int nationTeams, int? clubRows, DateOnly? gameDate)
        {
            const int MinimumRun = 12;
            // The section marker is a prefix of the entry marker, so the search starts after the
            // entry's own marker. A following entry also ends this one.
            var found = entry[EntryMarker.Length..].IndexOf(SectionMarker);
            var limit = found >= 0 ? EntryMarker.Length + found : entry.Length;

            // A nationTeams of zero skips the sized walk.
            if (nationTeams > 0 && Sized(entry, limit, atImageEnd, nationTeams, clubRows, gameDate) is { } card)
            {
                return card;
            }
            var b = entry;
            // MinimumRun is the twelve bytes LooksLikePerson reads.
            for (var p = EntryMarker.Length; p + MinimumRun <= limit; p++)
            {
                if (LooksLikePerson(b, p))
                {
                    var map = TryParse(b, p, limit, atImageEnd, out var terminated);
                    if (terminated)
                    {
                        // The first terminated walk decides, even when its log was rejected.
                        return map is null ? null : new UsedPlayerData(map, null, null, null);
                    }
                }
            }
            return null;
        }

        /// <summary>Reads the caps records of each representative team, then the club results row by
        /// row until the log begins. Null where any of it does not fit, or where the club rows read
        /// differ from <paramref name="clubRows"/>.</summary>
        static UsedPlayerData? Sized(ReadOnlySpan<byte> b, int limit, bool atImageEnd,
            int nationTeams, int? clubRows, DateOnly? gameDate)
        {
            var p = EntryMarker.Length;
            var caps = new List<NationTeamRecord>();
            for (var team = 0; team < nationTeams; team++)
            {
                if (p + 4 > limit)
                    return null;
                var matches = BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
                p += 4;
                // A count above MaxTeamPlayers rejects the walk before any records are read.
                if (matches > MaxTeamPlayers) return null;
                for (var index = 0; index < matches; index++)
                {
                    if (p + 5 > limit) return null;
                    var person = BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
                    var records = b[p + 4];
                    p += 5;
                    if (p + 2 * records > limit) return null;
                    var list = new InternationalMatch[records];
                    for (var k = 0; k < records; k++)
                        list[k] = Match(BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 2 * k)..]), gameDate);
                    p += 2 * records;
                    caps.Add(new NationTeamRecord(team, person, list));
                }
            }
            var results = new Dictionary<uint, IReadOnlyList<ClubResult>>();
            uint found = 0;
            // Each pass reads one club row, so found ends as the number of rows before the log,
            // empty ones included.
            for (; p < limit; found++)
            {
                // The log is tried first at every row, so a row that also opens a plausible log
                // ends the results.
                if (LooksLikePerson(b, p) &&
                    TryParse(b, p, limit, atImageEnd, out var prefix) is { } log)
                {
                    // A row count other than the expected one rejects the sized walk, and Parse
                    // then falls back to the offset scan.
                    if (clubRows is { } rows && rows != found)
                        return null;
                    return new UsedPlayerData(log, caps, results, (int)found);
                }
                switch (b[p])
                {
                    case 0:
                        p++;
                        break;
                    // A results row is 1, 1, a two-byte year, a count byte, then two bytes per
                    // result.
                    case 1 when p + 5 <= limit && b[p + 1] == 1 &&
                                BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 2)..]) is var year &&
                                PlausibleYear(year) && p + 5 + 2 * b[p + 4] <= limit:
                        {
                            var records = b[p + 4];
                            var opens = new DateOnly(year, 1, 1);
                            var list = new ClubResult[records];
                            for (var k = 0; k < records; k++)
                            {
                                var data = b[p + 5 + 2 * k];
                                // The low four bits and the top three bits of the first byte are
                                // used. The date is the second byte times three plus one days
                                // after 1 January: 10 gives 1 February.
                                list[k] = new ClubResult(data % 16, data / 32, opens.AddDays(b[p + 6 + 2 * k] * 3 + 1));
                            }
                            // Rows with no results are counted but not stored.
                            if (records > 0) results[found] = list;
                            p += 5 + 2 * records;
                            break;
                        }
                    default:
                        return null;
                }
            }
            return null;
        }

        /// <summary>Decodes a caps record: the low seven bits are the year within its century, placed
        /// by the game date where one is given and in the 2000s otherwise; then four bits of squad,
        /// two flags and the result type.</summary>
        static InternationalMatch Match(ushort word, DateOnly? gameDate)
        {
            var year = word & 0x7F;
            // The year is placed in the game date's century, or the one before where it would fall
            // after the game date. With a game date in 2024, 20 gives 2020 and 30 gives 1930;
            // without a game date, 30 gives 2030.
            var fullYear = gameDate is { } g ? g.Year - g.Year % 100 + year - (year > g.Year % 100 ? 100 : 0) : 2000 + year;
            // Where bits 13 and 14 are both set, bit 13 wins.
            var type = (word & (1 << 13)) != 0 ? 1 : (word & (1 << 14)) != 0 ? 2 : 0;
            return new InternationalMatch(fullYear, word >> 7 & 15,
                (word & (1 << 11)) != 0, (word & (1 << 12)) != 0, type);
        }

        /// <summary>Whether <paramref name="p"/> opens a person's card: a non-negative person index,
        /// the separator, a team code from -1 below 0x100000, a plausible year and a match count of
        /// at most <see cref="MaxEntries"/>.</summary>
        static bool LooksLikePerson(ReadOnlySpan<byte> b, int p) =>
            p + 12 <= b.Length &&
            BinaryPrimitives.ReadInt32LittleEndian(b[p..]) is >= 0 and var person &&
            b[p + 4] == 1 &&
            BinaryPrimitives.ReadInt32LittleEndian(b[(p + 5)..]) is >= -1 and < 0x0010_0000 and var code &&
            PlausibleYear(BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 9)..])) &&
            b[p + 11] <= MaxEntries;

        /// <summary>1900, or a year from 1990 to 2200.</summary>
        static bool PlausibleYear(int year) => year == 1900 || year is >= 1990 and <= 2200;

        /// <summary>Walks the log from <paramref name="p"/> to its -1 terminator. The log is kept only
        /// where at least <see cref="MinimumPersons"/> people were read and the walk ends exactly at
        /// <paramref name="limit"/>, on a section marker or at the end of the image.</summary>
        static Dictionary<uint, IReadOnlyList<AppearanceLogClub>>? TryParse(
            ReadOnlySpan<byte> b, int p, int limit, bool atImageEnd, out bool terminated)
        {
            terminated = false;
            var log = new Dictionary<uint, IReadOnlyList<AppearanceLogClub>>();
            // A person index seen twice rejects the whole walk.
            var seen = new HashSet<int>();
            var people = 0;
            while (true)
            {
                if (p + 4 > limit)
                    return null;
                var index = BinaryPrimitives.ReadInt32LittleEndian(b[p..]);
                p += 4;
                if (index == -1)
                    break;
                if (index < 0 || !seen.Add(index))
                    return null;
                people++;

                var clubs = new List<AppearanceLogClub>();
                while (true)
                {
                    if (p + 8 > limit || b[p] != 1)
                        return null;
                    var team = BinaryPrimitives.ReadInt32LittleEndian(b[(p + 1)..]);
                    var year = BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 5)..]);
                    var count = b[p + 7];
                    if (count > MaxEntries || team < -1 || !PlausibleYear(year))
                        return null;
                    p += 8;
                    // The three bytes of a match, and the byte after the last of them: one where
                    // another run follows and zero where this card ends.
                    if (p + 3 * count + 1 > limit)
                        return null;
                    // Runs with team -1 or no matches are still consumed but not kept.
                    if (team >= 0 && count > 0)
                    {
                        var matches = new LoggedMatch[count];
                        var opened = new DateOnly(year, 1, 1);
                        for (var i = 0; i < count; i++)
                        {
                            var records = b[p + 3 * i];
                            // The played share is clamped to 100. The date is the third byte times
                            // three plus one days after 1 January of the run's year.
                            matches[i] = new LoggedMatch(
                                records >> 5, records & 7, (records & 16) != 0,
                                Math.Min((int)b[p + 3 * i + 1], 100), opened.AddDays(b[p + 3 * i + 2] * 3 + 1));
                        }
                        clubs.Add(new AppearanceLogClub((uint)team, matches));
                    }
                    p += 3 * count;
                    var next = b[p++];
                    if (next == 0)
                        break;
                    if (next != 1)
                        return null;
                }
                // People with no kept runs still count towards MinimumPersons.
                if (clubs.Count > 0)
                {
                    log[(uint)index] = clubs;
                }
            }
            // This is set even when the log is rejected below, so Parse stops at the first walk
            // that reaches the terminator with enough people rather than trying later offsets.
            terminated = people >= MinimumPersons;
            // limit < b.Length means a section marker was found inside the window. Otherwise the
            // walk must end at the true end of the save, so a log cut short by the window is never
            // accepted.
            if (p == limit && (limit < b.Length || atImageEnd) &&
                (limit == b.Length || b[limit..].StartsWith(SectionMarker)) &&
                people >= MinimumPersons)
            {
                return log;
            }
            return null;
        }
    }
}
