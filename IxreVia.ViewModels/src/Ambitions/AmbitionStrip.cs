using System.Globalization;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>What the dashboard's <em>My club</em> strip needs to draw. Small on purpose: the
/// dashboard only states how the season is going, the tab does everything else.</summary>
public sealed record AmbitionStrip(
    string SeasonLabel,
    IReadOnlyList<AmbitionCount> Counts,
    IReadOnlyList<AmbitionTile> Tiles,
    int Total)
{
    /// <summary>How many tiles show before the arrows take over. The strip never gets taller
    /// than one row, so a season with four ambitions does not push the <em>Set an ambition</em>
    /// button (or the dashboard below it) out of view.</summary>
    public const int PerPage = 3;

    /// <summary>Pages <see cref="Tiles"/> into rows of <see cref="PerPage"/>. One page is a
    /// plain row with no arrows at all.</summary>
    public int Pages => Math.Max(1, (Tiles.Count + PerPage - 1) / PerPage);

    /// <summary>The tiles on one page, <paramref name="page"/> counted from zero. Clamped, so a
    /// stale index after the season rolls over still lands on a real page.</summary>
    public IReadOnlyList<AmbitionTile> Page(int page)
        => Tiles.Skip(Math.Clamp(page, 0, Pages - 1) * PerPage).Take(PerPage).ToList();

    public bool HasAmbitions => Total > 0;

    /// <summary>Nothing set for this season yet. The strip still renders its header and the
    /// <em>Set an ambition</em> CTA, so an empty save never hides the feature entirely.</summary>
    public bool HasNone => Total == 0;

    public string AllText => "All ambitions · " + Total.ToString(CultureInfo.CurrentCulture);

    public static AmbitionStrip From(AmbitionsSnapshot snapshot)
    {
        var facts = snapshot?.Facts;
        // A missing snapshot, or one with no facts, yields Empty, so the dashboard still draws its
        // header. Below this line the snapshot is known to be non-null.
        if (facts is null) return Empty;

        var season = facts.Season;
        // Ambitions tied to this season drop out once the season moves on. Ambitions with any
        // other period stay, whatever season they were set in.
        var live = snapshot!.Current
            .Where(e => e.Ambition.Period != AmbitionPeriod.ThisSeason || e.Ambition.SetSeason == season)
            .ToList();

        // The legend order is fixed here and does not follow urgency. States with no ambitions are
        // left out, so an empty season shows no swatches.
        var counts = new[]
            {
                AmbitionState.OnTrack, AmbitionState.AtRisk, AmbitionState.Over,
                AmbitionState.Missed, AmbitionState.CantTell, AmbitionState.Met
            }
            .Select(s => new AmbitionCount(
                AmbitionStates.Text(s).ToLower(CultureInfo.CurrentCulture),
                live.Count(e => e.Verdict.State == s),
                s))
            .Where(c => c.Count > 0)
            .ToList();

        // Most urgent tiles come first, and ties keep snapshot order. Column counts across all
        // tiles after sorting, so the fourth tile is column 3 and sits on page two.
        var tiles = live
            .Select((e, i) => (e, i))
            .OrderBy(x => AmbitionStates.Urgency(x.e.Verdict.State))
            .ThenBy(x => x.i)
            .Select((x, column) => new AmbitionTile(
                x.e.Verdict.State, x.e.Tag, x.e.Sentence,
                x.e.Verdict.Figure, x.e.Verdict.Of, x.e.Verdict.Fill, x.e.Verdict.Detail)
            { Column = column })
            .ToList();

        var league = facts.League;
        // Without a fixture count the week is left off, so the label never reads "week 0 of 0".
        var eyebrow = league is not null && league.Games > 0
            ? $"{AmbitionSeasons.Label(season)} · week {league.Played} of {league.Games}"
            : AmbitionSeasons.Label(season);

        return new AmbitionStrip(eyebrow, counts, tiles, live.Count);
    }

    public static AmbitionStrip Empty { get; } = new(
        string.Empty, Array.Empty<AmbitionCount>(), Array.Empty<AmbitionTile>(), 0);
}

/// <summary>One swatch in the strip's state legend, for example "3 ● on track".</summary>
public sealed record AmbitionCount(string Label, int Count, AmbitionState? State)
{
    public string Icon => State is { } s ? AmbitionStates.Icon(s) : string.Empty;

    public string CountText => Count.ToString(CultureInfo.CurrentCulture);

    public string Figure => Icon.Length > 0 ? Icon + " " + CountText : CountText;
}
