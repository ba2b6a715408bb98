using IxreVia.Contracts.Import;

namespace FMDatabase;

/// <summary>
/// Each club's division, read off the player-season rows of <c>pl_hist_dt.dat</c>. The file is an
/// 8-byte header (<c>03 01 "tmc."</c> and a u16) and then 16-byte rows: the person's uid, the club
/// id, the competition id (u32 each), the season as its starting year and the appearances (u16
/// each).
/// </summary>
public static class ClubDivisions
{
    private const int HeaderLength = 8;
    private const int RowLength = 16;

    private static ReadOnlySpan<byte> Magic => [3, 1, (byte)'t', (byte)'m', (byte)'c', (byte)'.'];

    /// <summary>
    /// Club id to the competition it played most rows in during its latest season with games. An
    /// absent or unrecognised file gives an empty map.
    /// </summary>
    public static Dictionary<uint, ClubDivision> Build(string plHistDtPath)
    {
        var divisions = new Dictionary<uint, ClubDivision>();
        if (!File.Exists(plHistDtPath) || new FileInfo(plHistDtPath).Length < HeaderLength + RowLength)
            return divisions;

        using var file = new MappedFile(plHistDtPath);
        var data = file.Span;
        if (!data.StartsWith(Magic)) return divisions;

        // Club -> (latest season, rows per competition in that season).
        var seasons = new Dictionary<uint, (int Season, Dictionary<uint, int> Rows)>();
        for (var row = HeaderLength; row + RowLength <= data.Length; row += RowLength)
        {
            var club = DatTableIndex.ReadU32(data, row + 4);
            var competition = DatTableIndex.ReadU32(data, row + 8);
            int season = (ushort)DatTableIndex.ReadU32(data, row + 12);
            var appearances = DatTableIndex.ReadU32(data, row + 12) >> 16;
            if (appearances == 0 || club is 0 or uint.MaxValue || competition is 0 or uint.MaxValue) continue;

            if (!seasons.TryGetValue(club, out var known) || season > known.Season)
                seasons[club] = known = (season, new Dictionary<uint, int>());
            if (season == known.Season)
                known.Rows[competition] = known.Rows.GetValueOrDefault(competition) + 1;
        }

        foreach (var (club, (season, rows)) in seasons)
        {
            var competition = rows.OrderByDescending(r => r.Value).ThenBy(r => r.Key).First().Key;
            divisions[club] = new ClubDivision(competition, season);
        }

        return divisions;
    }
}
