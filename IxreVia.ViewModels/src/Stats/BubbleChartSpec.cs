using System.Text.Json.Nodes;
using IxreVia.Contracts;
using IxreVia.ViewModels.Charts;

namespace IxreVia.ViewModels.Stats;

/// <summary>
/// How the Stats page draws a bubble chart. Each player's line is drawn as a dot, placed by two of its figures and optionally
/// sized and coloured by a third. The drawing itself is left to <c>BubblePlot</c>.
/// </summary>
public sealed class BubbleChartSpec : IBubbleChart
{
    /// <summary>
    /// MissingSizeDiameter (4) is below MinDiameter (5), so a point with no size figure is smaller
    /// than any sized bubble.
    /// </summary>
    public const double PlainDiameter = 7;
    public const double MissingSizeDiameter = 4;
    public const double MinDiameter = 5;
    public const double MaxDiameter = 30;

    /// <summary>Every statistic the chart can use, labelled with its group and short title.</summary>
    public static IReadOnlyList<ChartFieldOption> FieldOptions { get; } =
        SeasonStatFields.All.Select(f => new ChartFieldOption(f.Name, $"{f.Group} · {ShortTitle(f)}"))
                           .ToList();

    /// <summary>Forwarded from <c>BubblePlot</c>.</summary>
    public static IReadOnlyList<int> LabelChoices => BubblePlot.LabelChoices;

    /// <summary>Forwarded from <c>BubblePlot</c>.</summary>
    public static IReadOnlyList<string> GoldRamp => BubblePlot.GoldRamp;

    public required SeasonStatField X { get; init; }

    public required SeasonStatField Y { get; init; }

    /// <summary>The statistic that sizes and colours the bubbles, or null for plain bubbles.</summary>
    public SeasonStatField? Size { get; init; }

    public required bool PerNinety { get; init; }

    public required SeasonStatChartResponse Data { get; init; }

    /// <summary>How many of the top points are named on the chart.</summary>
    public int LabelTop { get; init; }

    public bool ShowFrontier { get; init; }

    /// <summary>The grid's sort, named in the caption when points are labelled.</summary>
    public string? SortedBy { get; set; }

    /// <summary>The axis title: the short title, plus "per 90" and "percentile" where they apply.</summary>
    public string AxisName(SeasonStatField field) =>
        ShortTitle(field)
        + (PerNinety && field.IsStored && field.SupportsPer90 ? " per 90" : "")
        + (field.IsPercentile ? " percentile" : "");

    /// <summary>The field's title up to its first dash or colon.</summary>
    public static string ShortTitle(SeasonStatField field)
    {
        string title = field.Title;
        // Only an em dash or a colon cuts the title, not a hyphen. The cut > 0 test keeps the
        // whole title when it starts with one of them.
        int cut = title.IndexOfAny(new[] { '—', ':' });
        return (cut > 0 ? title.Substring(0, cut) : title).Trim();
    }

    public static double? Median(IEnumerable<double> values) => BubblePlot.Median(values);

    /// <summary>
    /// Every call builds a new plot from Data. Diameters, Option, Payload and Caption each rebuild
    /// it.
    /// </summary>
    public BubblePlot Plot() => new()
    {
        X = new ChartAxis(AxisName(X), X.Label, Places(X), false),
        Y = new ChartAxis(AxisName(Y), Y.Label, Places(Y), false),
        Size = Size is null ? null : new ChartAxis(ShortTitle(Size), Size.Label, Places(Size), false),
        Points = Data.Points
            .Select(p => new BubblePoint(
                p.UniqueId,
                p.Name,
                p.PositionFamily,
                string.Join(" · ", new[] { p.Club, p.Season, p.League }.Where(s => !string.IsNullOrEmpty(s))),
                p.X,
                p.Y,
                p.Size,
                null))
            .ToList(),
        LabelTop = LabelTop,
        ShowFrontier = ShowFrontier,
    };

    public IReadOnlyList<double> Diameters() => Plot().Diameters();

    public JsonObject Option() => Plot().Option();

    public JsonObject Payload() => Plot().Payload();

    /// <summary>The sentence under the chart: what was plotted, what was left out, and what the labels and bubbles mean.</summary>
    public string Caption()
    {
        var parts = new List<string>
        {
            $"{Data.Points.Count:N0} of {Data.Matching:N0} line{(Data.Matching == 1 ? "" : "s")} plotted",
        };

        if (Data.MissingValues > 0)
        {
            parts.Add($"{Data.MissingValues:N0} have no figure for {X.Label} or {Y.Label}");
        }

        if (Data.Truncated)
        {
            parts.Add($"capped at {5000:N0}, by the grid's sort");
        }

        if (LabelTop > 0 && Data.Points.Count > 0)
        {
            // Min caps the count at the plotted points: with LabelTop 10 and 4 points, this reads
            // "the top 4".
            parts.Add($"named: the top {Math.Min(LabelTop, Data.Points.Count):N0}{(SortedBy is null ? "" : " by " + SortedBy)}");
        }

        if (Size is not null)
        {
            int withoutSize = Data.Points.Count(p => p.Size is null);
            parts.Add(withoutSize > 0
                ? $"bubble size and colour: {ShortTitle(Size)} ({withoutSize:N0} without one drawn small)"
                : "bubble size and colour: " + ShortTitle(Size));
        }

        if (ShowFrontier && Data.Points.Count > 0)
        {
            // The frontier indices point into Data.Points. This works because Points is built from
            // Data.Points by a Select that keeps its order.
            List<string> names = Plot().FrontierIndices().Select(i => Data.Points[i].Name).ToList();
            // At most eight names are listed: eleven frontier points give eight names and "3
            // more".
            string listed = string.Join(", ", names.Take(8)) + (names.Count > 8 ? $" and {names.Count - 8:N0} more" : "");
            parts.Add("best trade-offs (higher on both, nobody beats them on both): " + listed);
        }

        // The parts list always holds at least the plotted count, so the caption is never just
        // ".".
        return string.Join(" · ", parts) + ".";
    }

    /// <summary>What to show instead of an empty chart, or null when there are points.</summary>
    public string? EmptyMessage => Data.Points.Count > 0
        ? null
        : Data.Matching != 0
            ? "None of the lines the grid lists has a figure for both of these statistics."
            : "No lines match the grid's filter.";

    /// <summary>Decimal places for an axis: the field's own, else two for scaled or per-90 figures, else none.</summary>
    public int Places(SeasonStatField field) =>
        field.Places ?? (field.Scale > 1 || (PerNinety && field.IsStored && field.SupportsPer90) ? 2 : 0);
}
