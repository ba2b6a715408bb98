/*
 * Maps league ids to bands 1 to 5 for lookup through BandOf; leagues not listed fall into band 6.
 */
namespace FMScoring;

public static class GbeLeagueBands
{
    // League id -> band. Any other league takes Unlisted.
    public const int Unlisted = 6;

    /// <summary>
    /// Built once from band-to-ids lists into a flat id-to-band map.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<long, int> Bands =
        Build(new()
        {
            [1] = [11, 16, 22, 32, 67, 2000180030, 2000132563, 2000138349,
                2000167898, 2000148115, 2000149107, 2000101095],
            [2] = [1, 12, 29, 60, 102423, 2000199505, 2000129935, 2000168606, 2000168609,
                2000148543, 2000314935, 2000225855],
            [3] = [40, 45, 130286, 135973, 102421],
            [4] = [6, 17, 23, 68, 5314301, 130486, 131287, 5260948, 136543,
                137889, 102428, 129645, 129650],
            [5] = [13, 33, 50, 5512770, 129985, 132321, 1300398, 5250792,
                136407, 7520391, 129559],
        });

    /// <summary>
    /// The band of a league, Unlisted for any other league, or null when there is no league.
    /// </summary>
    public static int? BandOf(long? competitionId)
        => competitionId is { } id ? Bands.TryGetValue(id, out var band) ? band : Unlisted : null;

    /// <summary>
    /// An id listed under two bands is overwritten rather than rejected, so it keeps only one band.
    /// </summary>
    private static System.Collections.Generic.Dictionary<long, int> Build(
        System.Collections.Generic.Dictionary<int, long[]> byBand)
    {
        var map = new System.Collections.Generic.Dictionary<long, int>();
        foreach (var (band, ids) in byBand)
        {
            foreach (var id in ids)
            {
                map[id] = band;
            }
        }

        return map;
    }
}
