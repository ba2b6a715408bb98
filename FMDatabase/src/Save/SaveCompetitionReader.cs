using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FMDatabase.Save;

/// <summary>
/// Reads games and the league tables straight out of a save, without the save editor.
/// </summary>
public static class SaveCompetitionReader
{
    /// Entry header tags written by each package.
    const byte Fm26Tag = 28;
    const byte Fm27Tag = 31;

    const byte None = 255;

    /// Largest number of result rows searched back from a fixture.
    const int MaxResultRows = 40;

    /// Largest club index accepted. Anything above it is not a team.
    const uint MaxTeam = 3000000;

    /// Bytes per stat entry.
    const int StatEntryStride = 17;

    /// <summary>Reads the fixtures and tables from a decoded save.</summary>
    public static SaveCompetitions Read(SaveContainer.Image image)
    {
        ArgumentNullException.ThrowIfNull(image);

        IReadOnlyList<SaveEntry> directory = SaveContainer.Walk(image.Directory);

        // A save without a fix_man entry is rejected before any competition entry is read.
        SaveEntry fixtures = directory.FirstOrDefault(
                e => e.Name.StartsWith("fix_man", StringComparison.Ordinal))
            ?? throw new InvalidDataException("The save has no fix_man entry.");

        List<SaveFixture> fixtureList =
            ReadFixtures(SaveContainer.ReadEntry(image, fixtures.Name));

        var tables = new List<SaveCompetitionTable>();
        var votes = new Dictionary<uint, Dictionary<uint, int>>();

        // A fixture names no competition; its stage is assigned by votes from the
        // competitions' tables and tie rows.
        var stages = fixtureList.Select(f => f.Stage).ToHashSet();
        // A tie record must match both the packed date and the stage of a real fixture, not the
        // stage alone.
        var dated = fixtureList.Select(f => (f.PackedDate, f.Stage)).ToHashSet();

        foreach (SaveEntry entry in directory)
        {
            uint? competition = CompetitionIdOf(entry.Name);
            if (competition is not { } id)
            {
                continue;
            }

            byte[] data = SaveContainer.ReadEntry(image, entry.Name);

            foreach (SaveCompetitionTable table in ReadTables(data, id))
            {
                tables.Add(table);
                VoteFromTable(table, fixtureList, votes);
            }

            VoteFromTieRows(data, id, stages, dated, votes);
        }

        // Each stage goes to the competition with the most votes.
        Dictionary<uint, uint> stageLook =
            votes.ToDictionary(v => v.Key, v => v.Value.MaxBy(c => c.Value).Key);

        return new SaveCompetitions(fixtureList, tables, stageLook);
    }

    /// <summary>Every dated row of fix_man.</summary>
    /// <remarks>
    /// Entry: a tag byte, then 12 bytes on the home team, scores, away team and
    /// packed date, followed by attendance and table scores at offsets that
    /// depend on the package.
    /// </remarks>
    public static List<SaveFixture> ReadFixtures(byte[] d)
    {
        ArgumentNullException.ThrowIfNull(d);

        byte tag = DetectTag(d);

        var found = new List<SaveFixture>();

        // q is the home team's offset, with the entry's tag at q - 12. The entry runs on to its
        // attendance at q + 26 and table scores at q + 37 (four bytes earlier in FM27), which are
        // not read; the bound keeps the whole entry, up to q + 38, inside the array under either tag.
        for (int q = 12; q + 39 <= d.Length; q++)
        {
            if (d[q - 12] != tag || d[q - 1] != 0)
            {
                continue;
            }

            int homeScore = d[q + 4];
            int awayScore = d[q + 11];

            // Both scores 255 marks an unplayed fixture; otherwise both must be at most 30. One
            // 255 beside a real score rejects the offset.
            if (!(homeScore == None && awayScore == None
                  || homeScore <= 30 && awayScore <= 30))
            {
                continue;
            }

            uint packed = U32(d, q + 13);

            if (UnpackDate(packed) is not { } date)
            {
                continue;
            }

            uint self = U32(d, q);
            uint opponent = U32(d, q + 7);

            if (self > MaxTeam || self == 0 || opponent > MaxTeam || opponent == 0)
            {
                continue;
            }

            // Between the stage and the zero byte before the home team: the round (255 in a
            // league), the matchday, the second-leg flag and the season's starting year.
            found.Add(new SaveFixture(
                Stage: U32(d, q - 11),
                Home: self,
                Away: opponent,
                Season: BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(q - 4)),
                PackedDate: packed,
                Date: date,
                KickOffMinutes: KickOffMinutes(packed),
                RoundIndex: d[q - 7],
                Matchday: d[q - 6],
                IsSecondLeg: d[q - 5] != 0,
                Result: homeScore != None ? FindResult(d, q - 12, tag) : null));
        }

        return found;
    }

    /// <summary>Every league table, found by locating its rows and framing them.</summary>
    public static List<SaveCompetitionTable> ReadTables(byte[] d, uint competitionId)
    {
        ArgumentNullException.ThrowIfNull(d);

        // A table's rows run back to back. A row with a different slot count, a team
        // already in the current group, or too wide a gap starts the next group.
        var rowGroups = new List<List<RawRow>>();
        var group = new List<RawRow>();
        var inGroup = new HashSet<uint>();

        foreach (RawRow row in FindRows(d))
        {
            if (group.Count > 0
                && (row.Slots != group[0].Slots
                    || inGroup.Contains(row.Team)
                    || row.Offset - group[^1].Offset
                        > 110 + 34 * row.Slots + 1200))
            {
                rowGroups.Add(group);
                group = [];
                inGroup.Clear();
            }

            group.Add(row);
            inGroup.Add(row.Team);
        }

        if (group.Count > 0)
        {
            rowGroups.Add(group);
        }

        var tables = new List<SaveCompetitionTable>();

        // A competition's entry holds more than one table - one per stage - and the
        // same table is carried more than once within it.
        var read = new HashSet<string>();

        foreach (List<RawRow> block in rowGroups)
        {
            // A single-row block is not taken as a table.
            if (block.Count < 2)
            {
                continue;
            }

            // A table with any unranked row is skipped.
            if (block.Any(r => r.Position == None))
            {
                continue;
            }

            // The key is the sorted team set, so a later block with the same teams is dropped even
            // when its figures differ; the first one found is kept.
            string key = string.Join(',', block.Select(r => r.Team).Order());

            if (!read.Add(key))
            {
                continue;
            }

            tables.Add(new SaveCompetitionTable(competitionId,
                block.OrderBy(r => r.Position).Select(r => new SaveTableRow(
                    r.Team, r.Position + 1, r.Played, r.Won, r.Drawn, r.Lost,
                    r.For, r.Against, r.Points)).ToArray()));
        }

        return tables;
    }

    /// <summary>
    /// A fixture's date, which is packed rather than counted: high bits year,
    /// low nine bits day of year.
    /// </summary>
    public static DateOnly? UnpackDate(uint packed)
    {
        // For packed 0x07E90A20 (2025 << 16 | 5 << 9 | 32) the year is 2025 and day 32 gives 1
        // February. Bits 9-15 hold 5, which KickOffMinutes turns into 360 + 4 * 15 = 420, 07:00.
        int year = (int)(packed >> 16);
        int day = (int)(packed & 0x1FF);

        if (year is < 2020 or > 2070 || day is < 1 or > 366)
        {
            return null;
        }

        return new DateOnly(year, 1, 1).AddDays(day - 1);
    }

    /// <summary>
    /// Minutes after midnight, from bits 9-15 of the packed date: quarter-hour
    /// slots counted from 06:00, zero when no kick-off is set.
    /// </summary>
    private static int? KickOffMinutes(uint packed)
    {
        int slots = ((int)packed & 0xFFFF) >> 9;
        // Slot 1 is 06:00 (360 minutes); each further slot adds 15.
        return slots == 0 ? null : 360 + (slots - 1) * 15;
    }

    /// <summary>
    /// Which package wrote this image, from its 12-byte entry header.
    /// FM26 tags are 28; FM27's are 31. Counting header-shaped entries with a valid
    /// date decides it, so an image is read under the tag it was written with.
    /// </summary>
    private static byte DetectTag(byte[] d)
    {
        int fm26 = 0, fm27 = 0;

        // The bound keeps the date read at q + 13 to q + 16 inside the array.
        for (int q = 12; q + StatEntryStride <= d.Length; q++)
        {
            if (d[q - 1] != 0 || d[q - 12] is not (Fm26Tag or Fm27Tag))
            {
                continue;
            }

            if (UnpackDate(U32(d, q + 13)) is null)
            {
                continue;
            }

            if (d[q - 12] == Fm26Tag)
            {
                fm26++;
            }
            else
            {
                fm27 ++;
            }
        }

        // A tie, including an image with no header-shaped entries, is read as FM26.
        return fm27 > fm26 ? Fm27Tag : Fm26Tag;
    }

    /// <summary>
    /// The result row of a fixture, searched backwards from its entry in 16-byte
    /// steps: the first row carrying the entry's tag whose index matches the step.
    /// </summary>
    private static SaveFixtureResult? FindResult(byte[] d, int q, byte tag)
    {
        for (int r = 0; r <= MaxResultRows; r++)
        {
            // q is the entry's tag offset. Step r looks 30 + 16 * r bytes back and must hold r
            // itself at p + 26, so r = 0 reads q - 30 and r = 40 reads q - 670. p only falls, so
            // the first negative p ends the search.
            int p = q - 30 - 16 * r;
            if (p < 0)
            {
                return null;
            }

            if (d[p] == 1 && d[p + 1] == tag && U32(d, p + 26) == r)
            {
                return new SaveFixtureResult(
                    d[p + 6],
                    d[p + 10],
                    Opt(d[p + 7]),
                    Opt(d[p + 11]),
                    Opt(d[p + 8]),
                    Opt(d[p + 12]),
                    Opt(d[p + 9]),
                    Opt(d[p + 13]),
                    d[p + 22],
                    d[p + 23]);
            }
        }

        return null;
    }

    private static int? Opt(byte value)
        => value == None ? null : value;

    /// <summary>
    /// Candidate rows, in save order. A matched row's slots are skipped.
    /// </summary>
    private static IEnumerable<RawRow> FindRows(byte[] d)
    {
        const int Rest = 87;

        for (int h = 23; h + Rest + 1 <= d.Length; h++)
        {
            if (TryRow(d, h, out RawRow row))
            {
                yield return row;
                // Together with the loop's own increment this moves h to h + 87 + 34 * slots, just
                // past the row's slot entries, so no offset inside a matched row is tried as a new
                // row.
                h += Rest + 34 * row.Slots - 1;
            }
        }
    }

    /// <remarks>
    /// Five stat entries, each opening with FF FF FF FF, then a 16-bit slot count
    /// and two entries per slot that must each be empty or a single result.
    /// </remarks>
    private static bool TryRow(byte[] d, int h, out RawRow row)
    {
        row = default;

        if (U32(d, h) != uint.MaxValue || d[h + 16] != 0)
        {
            return false;
        }

        for (int s = 0; s < 5; s++)
        {
            int e = h + 17 * s;

            // Each of the five entries must open with FF FF FF FF, repeat its count in bytes 4 and
            // 5, split that count exactly across bytes 6 to 8 and have a zero byte 9.
            if (U32(d, e) != uint.MaxValue
                || d[e + 4] != d[e + 5]
                || d[e + 6] + d[e + 7] + d[e + 8] != d[e + 4]
                || d[e + 9] != 0)
            {
                return false;
            }
        }

        // The second and third entries' counts must add up to the first's, and byte 84 must be 1.
        if (d[h + StatEntryStride + 4] + d[h + 34 + 4] != d[h + 4]
            || d[h + 84] != 1)
        {
            return false;
        }

        int slots = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(h + 85));

        // The slot count must be 1 to 60, and the slot entries plus 20 more bytes must fit in the
        // array.
        if (slots is 0 or > 60 || h + 87 + 34 * slots + 20 > d.Length)
        {
            return false;
        }

        for (int k = 0; k < 2 * slots; k++)
        {
            int e = h + 87 + StatEntryStride * k;

            // An entry opening with FF FF FF FF is an empty slot and needs no further check.
            if (U32(d, e) == uint.MaxValue)
            {
                continue;
            }

            if (d[e + 4] != 1 || d[e + 6] + d[e + 7] + d[e + 8] != 1)
            {
                return false;
            }
        }

        row = new RawRow(
            Offset: h - 23,
            Team: U32(d, h - 23),
            Position: d[h - 19],
            Slots: slots,
            Played: d[h + 4],
            Won: d[h + 6],
            Drawn: d[h + 7],
            Lost: d[h + 8],
            For: BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(h + 10)),
            Against: BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(h + 12)),
            Points: BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(h + 14)));
        return true;
    }

    /// <summary>
    /// Votes the table's competition for the stage with the most fixtures between
    /// its teams, when that is at least half the team count.
    /// </summary>
    private static void VoteFromTable(SaveCompetitionTable table,
                                      List<SaveFixture> fixtures,
                                      Dictionary<uint, Dictionary<uint, int>> votes)
    {
        HashSet<uint> teams = table.Rows.Select(r => r.Team).ToHashSet();

        var fixture = fixtures.Where(f => teams.Contains(f.Home) && teams.Contains(f.Away)).GroupBy(f => f.Stage).MaxBy(g => g.Count());

        // Integer division: a 20-team table needs at least 10 fixtures in one stage, a 3-team
        // table at least 1.
        if (fixture is null || fixture.Count() < teams.Count / 2)
        {
            return;
        }

        // A table match weighs 1000 against 1 per tie row, so one table outweighs up to 999
        // matching tie rows for another competition.
        AddVote(votes, fixture.Key, table.CompetitionId, 1000);
    }

    /// <summary>
    /// 8-byte records of {packed date u32, stage u32} in a competition's entry that
    /// match a dated fixture each cast one vote for that competition.
    /// </summary>
    private static void VoteFromTieRows(byte[] d,
                                        uint competitionId,
                                        HashSet<uint> stages,
                                        HashSet<(uint Date, uint Stage)> dated,
                                        Dictionary<uint, Dictionary<uint, int>> votes)
    {
        for (int q = 0; q + 8 <= d.Length; q++)
        {
            // Every byte offset is tried, so records need no alignment; the stage's top byte must
            // be zero.
            if (d[q + 7] != 0)
            {
                continue;
            }

            uint stage = U32(d, q + 4);

            if (!stages.Contains(stage) || !dated.Contains((U32(d, q), stage)))
            {
                continue;
            }

            AddVote(votes, stage, competitionId, 1);
        }
    }

    private static void AddVote(Dictionary<uint, Dictionary<uint, int>> votes,
                                uint stage,
                                uint competitionId,
                                int weight)
    {
        if (!votes.TryGetValue(stage, out Dictionary<uint, int>? counts))
        {
            votes[stage] = counts = [];
        }

        counts[competitionId] = counts.GetValueOrDefault(competitionId) + weight;
    }

    /// <example>"comp_1996.0" -> 1996</example>
    private static uint? CompetitionIdOf(string entryName)
    {
        if (!entryName.StartsWith("comp_", StringComparison.Ordinal))
        {
            return null;
        }

        string id = entryName["comp_".Length..];
        int dot = id.IndexOf('.');

        if (dot >= 0)
        {
            id = id[..dot];
        }

        // NumberStyles.None accepts digits only, with no sign or spaces. A name with no digits
        // after "comp_", or a value above uint.MaxValue, gives null.
        return uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture,
                             out uint value)
            ? value
            : null;
    }

    private static uint U32(byte[] d, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(offset));

    private readonly record struct RawRow(int Offset, uint Team, byte Position, int Slots,
                                          int Played, int Won, int Drawn, int Lost,
                                          int For, int Against, int Points);
}
