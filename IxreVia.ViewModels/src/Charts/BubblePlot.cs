using System.Globalization;
using System.Text.Json.Nodes;

namespace IxreVia.ViewModels.Charts;

/// <summary>
/// One bubble chart, worked out for drawing: two axes, the points, an optional third figure that
/// sizes and shades the bubbles, the names on the top points, and the best trade-offs (the
/// points nobody beats on both axes). <see cref="Option"/> is the chart script's option object;
/// <see cref="Payload"/> wraps it with what the script calls back with.
/// </summary>
public sealed class BubblePlot
{
    /// <summary>A bubble's diameter when nothing sizes the bubbles.</summary>
    public const double PlainDiameter = 7;

    /// <summary>A point without a size figure, drawn smaller than any sized bubble.</summary>
    public const double MissingSizeDiameter = 4;

    public const double MinDiameter = 5;
    public const double MaxDiameter = 30;

    /// <summary>The ring and line of the best trade-offs.</summary>
    public const string FrontierColour = "#d9534f";

    /// <summary>The colour of a bubble when nothing shades it.</summary>
    public const string PlainColour = "#5b8def";

    /// <summary>How many of the top points can be named: none, or the first few in the grid's sort.</summary>
    public static IReadOnlyList<int> LabelChoices { get; } = [0, 5, 10, 15, 20, 30, 50];

    /// <summary>The shades for the size figure, least first: bigger is deeper gold.</summary>
    public static IReadOnlyList<string> GoldRamp { get; } = ["#f6e7b4", "#eed488", "#e4bf5c", "#d4a537", "#b8861f", "#946611"];

    /// <summary>The age bands a chart coloured by age uses.</summary>
    public static IReadOnlyList<AgeBand> AgeBands { get; } =
    [
        new(null, 21, "21 and under", "#4caf50"),
        new(22, 25, "22-25", "#2196f3"),
        new(26, 29, "26-29", "#ff9800"),
        new(30, null, "30 and over", "#9e9e9e"),
    ];

    public required ChartAxis X { get; init; }

    public required ChartAxis Y { get; init; }

    /// <summary>The figure that sizes (and, unless age colours, shades) the bubbles, or null for plain points.</summary>
    public ChartAxis? Size { get; init; }

    /// <summary>The points, in the grid's sort: the first <see cref="LabelTop"/> are named.</summary>
    public required IReadOnlyList<BubblePoint> Points { get; init; }

    /// <summary>How many of the first points are named on the chart.</summary>
    public int LabelTop { get; init; }

    /// <summary>Colours the bubbles by age band instead of by the size figure.</summary>
    public bool ColourByAge { get; init; }

    /// <summary>Rings the best trade-offs, joins them with a dashed line and dims the rest.</summary>
    public bool ShowFrontier { get; init; }

    /// <summary>Shades the region above both thresholds; the thresholds replace the medians.</summary>
    public ChartQuadrants? Quadrants { get; init; }

    /// <summary>A line across at a named value; it replaces the y median.</summary>
    public ChartReferenceLine? YReference { get; init; }

    /// <summary>The middle value, the mean of the two middle ones for an even count; null when there are none.</summary>
    public static double? Median(IEnumerable<double> values)
    {
        var sorted = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToList();
        if (sorted.Count == 0) return null;
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2d;
    }

    /// <summary>The middle of whole figures (<see cref="Median(IEnumerable{double})"/>).</summary>
    public static double? Median(IEnumerable<int> values) => Median(values.Select(v => (double)v));

    /// <summary>
    /// Each point's diameter: plain when nothing sizes the bubbles; otherwise by area between
    /// <see cref="MinDiameter"/> and <see cref="MaxDiameter"/> over the plotted range, and
    /// <see cref="MissingSizeDiameter"/> for a point without a size figure.
    /// </summary>
    public IReadOnlyList<double> Diameters()
    {
        if (Size is null) return Points.Select(_ => PlainDiameter).ToList();
        var (low, high) = SizeRange();
        return Points.Select(p => p.Size is not { } size
                ? MissingSizeDiameter
                : Math.Sqrt(MinDiameter * MinDiameter + Share(size, low, high) * (MaxDiameter * MaxDiameter - MinDiameter * MinDiameter)))
            .ToList();
    }

    /// <summary>
    /// The best trade-offs: the points no other point matches or beats on both axes while beating
    /// it on one, each axis read in its better direction. Indices into <see cref="Points"/>, in
    /// order along the x axis.
    /// </summary>
    public IReadOnlyList<int> FrontierIndices()
    {
        double Gx(int i) => X.LowerIsBetter ? -Points[i].X : Points[i].X;
        double Gy(int i) => Y.LowerIsBetter ? -Points[i].Y : Points[i].Y;

        // Best on x first, then best on y: a point is beaten only by one met earlier.
        var order = Enumerable.Range(0, Points.Count)
            .Where(i => double.IsFinite(Points[i].X) && double.IsFinite(Points[i].Y))
            .OrderByDescending(Gx).ThenByDescending(Gy).ToList();
        var frontier = new List<int>();
        var bestY = double.NegativeInfinity;
        for (var at = 0; at < order.Count;)
        {
            // One run of equal x: only its best y can stand, and only above every better x.
            var x = Gx(order[at]);
            var top = Gy(order[at]);
            var end = at;
            while (end < order.Count && Gx(order[end]) == x) end++;
            if (top > bestY)
                frontier.AddRange(order.Skip(at).Take(end - at).Where(i => Gy(i) == top));
            bestY = Math.Max(bestY, top);
            at = end;
        }
        return frontier.OrderBy(i => Points[i].X).ThenBy(i => Points[i].Y).ToList();
    }

    /// <summary>The chart script's option object: axes, bubbles, the dashed lines and the frontier.</summary>
    public JsonObject Option()
    {
        var diameters = Diameters();
        var frontier = ShowFrontier ? FrontierIndices().ToHashSet() : [];
        var (low, high) = SizeRange();
        var data = new JsonArray();
        for (var i = 0; i < Points.Count; i++)
        {
            var p = Points[i];
            var item = new JsonObject
            {
                ["id"] = p.UniqueId,
                ["name"] = p.Name,
                ["value"] = new JsonArray(p.X, p.Y),
                ["symbolSize"] = Math.Round(diameters[i], 2),
                ["itemStyle"] = Style(ColourOf(p, low, high), frontier.Count == 0 || frontier.Contains(i), frontier.Contains(i)),
                ["label"] = new JsonObject { ["show"] = i < LabelTop, ["formatter"] = p.Name, ["position"] = "top" },
                ["tooltip"] = new JsonObject { ["formatter"] = Tip(p) },
            };
            data.Add(item);
        }

        var series = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "scatter",
                ["data"] = data,
                ["labelLayout"] = new JsonObject { ["hideOverlap"] = true },
                ["markLine"] = new JsonObject
                {
                    ["silent"] = true,
                    ["symbol"] = "none",
                    ["lineStyle"] = new JsonObject { ["type"] = "dashed" },
                    ["data"] = Lines(),
                },
            },
        };
        if (Quadrants is { } q)
        {
            ((JsonObject)series[0]!)["markArea"] = new JsonObject
            {
                ["silent"] = true,
                ["itemStyle"] = new JsonObject { ["color"] = "rgba(76,175,80,0.08)" },
                ["data"] = new JsonArray(new JsonArray(
                    new JsonObject { ["name"] = q.Both, ["xAxis"] = X.LowerIsBetter ? "min" : q.X, ["yAxis"] = Y.LowerIsBetter ? "min" : q.Y },
                    new JsonObject { ["xAxis"] = X.LowerIsBetter ? q.X : "max", ["yAxis"] = Y.LowerIsBetter ? q.Y : "max" })),
            };
        }
        if (frontier.Count > 0)
        {
            series.Add(new JsonObject
            {
                ["type"] = "line",
                ["silent"] = true,
                ["symbol"] = "none",
                ["lineStyle"] = new JsonObject { ["type"] = "dashed", ["color"] = FrontierColour },
                ["data"] = new JsonArray(FrontierIndices().Select(i => (JsonNode)new JsonArray(Points[i].X, Points[i].Y)).ToArray()),
            });
        }

        return new JsonObject
        {
            ["animation"] = false,
            ["grid"] = new JsonObject { ["left"] = 64, ["right"] = 32, ["top"] = 32, ["bottom"] = 56 },
            ["tooltip"] = new JsonObject { ["trigger"] = "item" },
            ["xAxis"] = AxisOption(X, "middle"),
            ["yAxis"] = AxisOption(Y, "middle"),
            ["dataZoom"] = new JsonArray(
                new JsonObject { ["type"] = "inside", ["xAxisIndex"] = 0 },
                new JsonObject { ["type"] = "inside", ["yAxisIndex"] = 0 }),
            ["toolbox"] = new JsonObject
            {
                ["feature"] = new JsonObject
                {
                    ["dataZoom"] = new JsonObject(),
                    ["brush"] = new JsonObject { ["type"] = new JsonArray("rect", "clear") },
                    ["restore"] = new JsonObject(),
                },
            },
            ["brush"] = new JsonObject { ["xAxisIndex"] = 0, ["yAxisIndex"] = 0, ["throttleType"] = "debounce" },
            ["series"] = series,
        };
    }

    /// <summary>
    /// What the chart script is handed: the option, the point ids in data order (a click or a
    /// dragged box is answered with ids), the frontier, and the legend for age colours.
    /// </summary>
    public JsonObject Payload() => new()
    {
        ["option"] = Option(),
        ["ids"] = new JsonArray(Points.Select(p => (JsonNode)JsonValue.Create(p.UniqueId)).ToArray()),
        ["frontier"] = new JsonArray((ShowFrontier ? FrontierIndices() : []).Select(i => (JsonNode)JsonValue.Create(i)).ToArray()),
        ["labelTop"] = LabelTop,
        ["ageBands"] = ColourByAge
            ? new JsonArray(AgeBands.Select(b => (JsonNode)new JsonObject { ["label"] = b.Label, ["colour"] = b.Colour }).ToArray())
            : null,
    };

    /// <summary>The dashed lines: the thresholds or reference line where given, else the medians of what is plotted.</summary>
    private JsonArray Lines()
    {
        var lines = new JsonArray();
        var x = Quadrants?.X ?? Median(Points.Select(p => p.X));
        var y = YReference?.Y ?? Quadrants?.Y ?? Median(Points.Select(p => p.Y));
        if (x is { } mx) lines.Add(new JsonObject { ["xAxis"] = mx, ["name"] = Quadrants is null ? "median" : X.Label });
        if (y is { } my) lines.Add(new JsonObject { ["yAxis"] = my, ["name"] = YReference?.Label ?? (Quadrants is null ? "median" : Y.Label) });
        return lines;
    }

    private static JsonObject AxisOption(ChartAxis axis, string location) => new()
    {
        ["type"] = "value",
        ["name"] = axis.Name,
        ["nameLocation"] = location,
        ["nameGap"] = 32,
        ["scale"] = true,
        ["axisLabel"] = new JsonObject { ["formatter"] = "{value}" },
    };

    private static JsonObject Style(string colour, bool bright, bool ringed) => new()
    {
        ["color"] = colour,
        ["opacity"] = bright ? 0.85 : 0.25,
        ["borderColor"] = ringed ? FrontierColour : "rgba(0,0,0,0.25)",
        ["borderWidth"] = ringed ? 2 : 0.5,
    };

    private string ColourOf(BubblePoint point, double low, double high)
    {
        if (ColourByAge)
        {
            return point.Age is { } age
                ? AgeBands.First(b => (b.Min is null || age >= b.Min) && (b.Max is null || age <= b.Max)).Colour
                : PlainColour;
        }
        if (Size is null || point.Size is not { } size) return PlainColour;
        var step = (int)Math.Round(Share(size, low, high) * (GoldRamp.Count - 1));
        return GoldRamp[Math.Clamp(step, 0, GoldRamp.Count - 1)];
    }

    private string Tip(BubblePoint point)
    {
        var lines = new List<string> { point.Name };
        var about = string.Join(" · ", new[] { point.Position, point.Context }.Where(s => !string.IsNullOrEmpty(s)));
        if (about.Length > 0) lines.Add(about);
        lines.Add($"{X.Label}: {Number(point.X, X)}");
        lines.Add($"{Y.Label}: {Number(point.Y, Y)}");
        if (Size is not null) lines.Add($"{Size.Label}: {(point.Size is { } size ? Number(size, Size) : "—")}");
        return string.Join("<br/>", lines.Select(System.Net.WebUtility.HtmlEncode));
    }

    private static string Number(double value, ChartAxis axis) =>
        value.ToString("N" + Math.Max(0, axis.Places), CultureInfo.CurrentCulture);

    /// <summary>The lowest and highest size figure plotted.</summary>
    private (double Low, double High) SizeRange()
    {
        var sizes = Points.Select(p => p.Size).OfType<double>().Where(double.IsFinite).ToList();
        return sizes.Count == 0 ? (0, 0) : (sizes.Min(), sizes.Max());
    }

    /// <summary>Where a size sits in the plotted range, 0 to 1; the middle when every size is the same.</summary>
    private static double Share(double size, double low, double high) =>
        high > low ? Math.Clamp((size - low) / (high - low), 0, 1) : 0.5;
}
