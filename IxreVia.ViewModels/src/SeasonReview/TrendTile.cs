using IxreVia.Contracts;
using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// One headline figure across the seasons a save covers: its latest value, how it moved from
/// the season before, and that run as three ticks.
/// </summary>
public sealed record TrendTile(
    string Title,
    string Value,
    string Change,
    SeasonTone ChangeTone,
    IReadOnlyList<double?> Points,
    IReadOnlyList<string> Seasons,
    int Selected)
{
    /// <summary>
    /// The tiles for a save, one per headline figure, all read off the season-totals series.
    /// </summary>
    public static IReadOnlyList<TrendTile> From(IReadOnlyList<SeasonTotalsDto> totals, int startYear)
    {
        // Every season in the span, including the ones FM doesn't have a total for (youth-only
        // years, for one) so the tiles share an axis rather than each drawing their own.
        var years = Enumerable.Range(startYear - 3 + 1, 3).ToList();
        // Throws if two totals share a start year, so the series must hold at most one per season.
        var by = totals.ToDictionary(t => t.StartYear);
        static double? v(SeasonTotalsDto? t, Func<SeasonTotalsDto, double?> f)
            => t is null ? null : f(t);

        // Drops the first two characters of each season label; a label shorter than two would
        // throw.
        var labels = years.Select(y => FmSeason.LabelForStartYear(y)[2..]).ToList();

        TrendTile tile(string title, Func<SeasonTotalsDto, double?> pick, int better, string format)
        {
            // A year with no total becomes a null point, keeping each tile's points aligned with
            // years and labels.
            var points = years.Select(y => v(by.GetValueOrDefault(y), pick)).ToList();
            var latest = points[^1];
            var before = points[^2];
            // With either season missing there is no change: the text stays empty and the tone
            // flat. For example, goals against going 40 → 35 gives −5, and −5 × −1 > 0 makes it
            // Up.
            var delta = latest is not null && before is not null ? latest.Value - before.Value : (double?)null;
            // The direction that counts as better can be negative (goals against), so up is not
            // automatically good; a figure with no better direction stays flat.
            var tone = delta is not null && delta != 0 && better != 0
                ? (delta.Value * better > 0 ? SeasonTone.Up : SeasonTone.Down)
                : SeasonTone.Flat;
            return new TrendTile(
                title,
                latest is null ? "–" : latest.Value.ToString(format),
                delta is null ? string.Empty
                    : (delta > 0 ? "+" : delta < 0 ? "−" : "±") + Math.Abs(delta.Value).ToString(format),
                tone,
                points,
                labels,
                years.Count - 1);
        }

        return
        [
            tile("Points", t => t.Points, better: 1, "0"),
            // Goal difference regularly sits on zero; the series has goals for, so use that.
            tile("Goals for", t => t.GoalsFor, better: 1, "0"),
            tile("Goals against", t => t.GoalsAgainst, better: -1, "0"),
            tile("Squad age", t => t.SquadAge, better: 0, "0.0"),
        ];
    }
}
