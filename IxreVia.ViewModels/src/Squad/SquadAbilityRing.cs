/*
 * A record of current and peak values for a ring display, plus a helper that grades a value
 * against the other clubs in a league.
 */
namespace IxreVia.ViewModels.Squad;

using System.Linq;

public sealed record SquadAbilityRing(
    int? Now,
    int? Peak,
    string Caption,
    string Tooltip,
    string? Stars = null,
    ScoreTone Tone = ScoreTone.None)
{
    public const int Max = 200;
    public const int GreenRank = 4;

    public static ScoreTone LeagueTone(int? value, SquadLeagueSpread league)
    {
        if (value is not int v)
            return ScoreTone.None;

        var others = league?.Clubs
            .Where(c => !c.IsOurs)
            .Select(c => c.EffectiveCa)
            .OrderByDescending(x => x)
            .ToList();
        if (others is null || others.Count == 0)
            return v >= SquadFormat.TopEffectiveCa ? ScoreTone.Good : v >= 130 ? ScoreTone.Mid : ScoreTone.Low;

        var above = others.Count(x => x > v);
        var median = others.Count % 2 == 1
            ? others[others.Count / 2]
            : (others[others.Count / 2 - 1] + others[others.Count / 2]) / 2.0;

        // Fewer than GreenRank (4) other clubs strictly above is Good; otherwise Mid at or above
        // their median, else Low. E.g. others 180,170,160,150,140: 155 has 3 above, so Good; 145
        // has 4 above and median 160, so Low.
        return above >= GreenRank ? v >= median ? ScoreTone.Mid : ScoreTone.Low : ScoreTone.Good;
    }
}
