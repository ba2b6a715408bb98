using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using IxreVia.Contracts;
using IxreVia.ViewModels.Charts;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// The player-side counterpart of the other views' chart specs: which two columns the grid
/// plotted, with two sizes carried along.
///
/// <para>Unlike those (squads, coaches, people all have fixed columns), here the columns are
/// whatever the view's grid is showing at the moment it was produced.</para>
/// </summary>
public sealed class PlayerChartSpec : IBubbleChart
{
    /// <summary>
    /// How many best-trade-off names to read out. The whole set still draws on the slide; this
    /// is only what the sentence says, because with many players a list gets enormous.
    /// </summary>
    public const int FrontierNamesInCaption = 8;

    /// <summary>
    /// Filled on the first Read and reused, so Plot and Caption see the same list instance. Caption
    /// relies on that when it indexes the frontier back into its own points.
    /// </summary>
    private (List<BubblePoint> Points, int Dropped)? _read;

    public required PlayerColumn X { get; init; }
    public required PlayerColumn Y { get; init; }

    /// <summary>
    /// The bubble-size column, or <c>null</c> for no size field at all.
    /// </summary>
    public PlayerColumn? Size { get; init; }

    public required PlayerChartResponse Data { get; init; }

    /// <summary>See <see cref="BubblePlot.LabelTop"/>.</summary>
    public int LabelTop { get; init; }

    /// <summary>
    /// How LabelTop was chosen, for the caption, in the view's own terms — "best ability" — so
    /// "named" tells you what's named without reading the chart.
    /// </summary>
    public string? SortedBy { get; init; }

    /// <summary>See <see cref="BubblePlot.ColourByAge"/>.</summary>
    public bool ColourByAge { get; init; }

    /// <summary>See <see cref="BubblePlot.ShowFrontier"/>.</summary>
    public bool ShowFrontier { get; init; }

    /// <summary>See <see cref="BubblePlot.Quadrants"/>.</summary>
    public ChartQuadrants? Quadrants { get; init; }

    /// <summary>See <see cref="BubblePlot.YReference"/>.</summary>
    public ChartReferenceLine? YReference { get; init; }

    /// <summary>
    /// Which direction is better on a column, for the caption's line about the trade-offs,
    /// which has to say the direction of each axis.
    ///
    /// Money and age, because <b>a cheap player is a good deal</b> and <b>a younger player is
    /// the more valuable asset</b>.
    /// </summary>
    public static bool LowerIsBetter(PlayerColumn column) =>
        column.Property is nameof(PlayerRow.AskingPriceGbp) or nameof(PlayerRow.WageGbpPerWeek) or nameof(PlayerRow.Age);

    /// <summary>
    /// Whether a grid column has anything to plot on a two-number scatter — and whether to
    /// offer it in the chart's pickers.
    ///
    /// Ruled out:
    ///   <b>Internals</b> — the feed strings.
    ///   <b>Text and star columns</b> — they have no number to plot.
    ///   <b>Properties the chart can't read</b> — as decided by <see cref="PlayerChart.IsChartable"/>.
    /// </summary>
    public static bool IsChartable(PlayerColumn column) =>
        !column.Internal
        && column.Scale is not (PlayerColumnScale.Text or PlayerColumnScale.Stars)
        && PlayerChart.IsChartable(column.Property);

    /// <summary>The rows' points, worked out once.</summary>
    private (List<BubblePoint> Points, int Dropped) Read() => _read ??= ReadPoints();

    /// <summary>Every row's two <i>shown</i> values, dropping rows without one.</summary>
    private (List<BubblePoint> Points, int Dropped) ReadPoints()
    {
        // Sized for the case where no row is dropped.
        var points = new List<BubblePoint>(Data.Points.Count);
        var dropped = 0;

        foreach (var p in Data.Points)
        {
            // A row needs a shown value on both axes to be plotted. A missing size never drops a
            // row.
            if (Shown(X, p.X) is not { } x || Shown(Y, p.Y) is not { } y)
            {
                dropped++;
                continue;
            }

            // Club · age, dropping what's blank: a free agent has no club, and the caption's
            // two separators should not appear around an empty middle.
            var line = string.Join(" · ", new[] { p.Club, $"age {p.Age}" }
                .Where(s => !string.IsNullOrEmpty(s)));

            points.Add(new BubblePoint(
                UniqueId: p.UniqueId,
                Name: p.Name,
                Position: p.PositionSummary,
                Context: line,
                X: x,
                Y: y,
                // Only when there's a column to size by.
                Size: Size is null ? null : Shown(Size, p.Size),
                Age: p.Age));
        }

        return (points, dropped);
    }

    /// <summary>
    /// A new BubblePlot is built on each call, but it always holds the cached points.
    /// </summary>
    public BubblePlot Plot() => new()
    {
        X = Axis(X),
        Y = Axis(Y),
        Size = Size is null ? null : Axis(Size),
        Points = Read().Points,
        LabelTop = LabelTop,
        ColourByAge = ColourByAge,
        ShowFrontier = ShowFrontier,
        Quadrants = Quadrants,
        YReference = YReference,
    };

    /// <summary>The bubbles, plus the settings that say what they mean.</summary>
    public JsonObject Payload() => Plot().Payload();

    /// <summary>
    /// A sentence describing the chart: how many players were plotted, how many had no figure,
    /// what the names, sizes, colours, shading and line mean, and who the best trade-offs are.
    /// </summary>
    public string Caption()
    {
        var (points, dropped) = Read();

        // The plural follows the matching count, not the plotted count. For example: "40 of 1,250
        // players plotted".
        var parts = new List<string>
        {
            $"{points.Count:N0} of {Data.Matching:N0} player{(Data.Matching == 1 ? "" : "s")} plotted",
        };

        // Combines the response's own missing count with the rows dropped here. The clause is
        // added only when the total is above zero.
        if (Data.MissingValues + dropped is > 0 and var missing)
            parts.Add($"{missing:N0} have no figure for {X.Header} or {Y.Header}");

        // The same cap the roster view's grid carries: whatever's named is the best, by its
        // own sort.
        if (Data.Truncated)
            parts.Add($"capped at {5000:N0}, by the grid's sort");

        // Which k names were picked and by what, so "named" says what's named without anyone
        // reading the chart — "best ability", not "the top 12".
        if (LabelTop > 0 && points.Count > 0)
            parts.Add($"named: the top {Math.Min(LabelTop, points.Count):N0}" +
                      (SortedBy == null ? "" : $" by {SortedBy}"));

        // Size has to be in the caption or the chart is lying with its proportions; the caption
        // also says how many players have no value for it.
        if (Size is not null)
        {
            // When age takes the colour, size alone carries this column. Otherwise the same column
            // drives both size and colour.
            var words = ColourByAge ? "bubble size" : "bubble size and colour";
            // Only rows that made it onto the plot are counted here, so dropped rows are not
            // counted twice.
            var without = points.Count(p => p.Size is null);
            parts.Add(without > 0 ? $"{words}: {Size.Name} ({without:N0} without one drawn small)" : $"{words}: {Size.Name}");
        }

        if (ColourByAge)
        {
            parts.Add("colour: age");
        }

        // And what the shaded region and the line across mean — without naming the numbers
        // they're at, they're decoration. Words, because the caption is a sentence.
        if (Quadrants is { } q)
            parts.Add($"shaded: {q.Both.ToLowerInvariant()}, {Number(q.X, X)} or more on both");
        // Only the line's label is read out. Its position is left to the label's wording.
        if (YReference is { } line)
            parts.Add($"line across: {line.Label}");

        if (ShowFrontier && points.Count > 0)
        {
            var plot = Plot();
            // These indices point into Plot().Points. That is the same cached list as points, so
            // points[i] is the matching player.
            var names = plot.FrontierIndices().Select(i => points[i].Name).ToList();
            var shown = string.Join(", ", names.Take(FrontierNamesInCaption));
            if (names.Count > FrontierNamesInCaption) shown += $" and {names.Count - FrontierNamesInCaption:N0} more";

            // Say what "better" means for each axis, because this line has to be read
            // without the chart it points at.
            var direction = LowerIsBetter(X) switch
            {
                true when LowerIsBetter(Y) => $"lower {X.Header} and {Y.Header}",
                true => $"lower {X.Header} and higher {Y.Header}",
                false when LowerIsBetter(Y) => $"higher {X.Header} and lower {Y.Header}",
                _ => "higher on both",
            };

            parts.Add($"best trade-offs ({direction}, nobody beats them on both): {shown}");
        }

        // Each part is joined with the same separator, and one full stop closes the whole
        // sentence.
        return string.Join(" · ", parts) + ".";
    }

    /// <summary>What to show in the chart's place when there's nothing to plot — and why.</summary>
    public string? EmptyMessage => Read().Points.Count > 0 ? null
        : Data.Matching == 0 ? "No players match the grid's filter."
        : "None of the players the grid lists has a figure for both of these.";

    /// <summary>Decimal places: 1 for the percentiles and the skill band, which aren't round numbers.</summary>
    public static int Places(PlayerColumn column) =>
        column.Scale is PlayerColumnScale.AttributePercentile or PlayerColumnScale.RolePercentile or PlayerColumnScale.SkillBand
            ? 1
            : 0;

    /// <summary>
    /// A skill-band axis gets " percentile" added to its name. The better direction comes from the
    /// same rule as the caption, so the plot and the caption agree.
    /// </summary>
    private static ChartAxis Axis(PlayerColumn column) =>
        new(column.Name + (column.Scale == PlayerColumnScale.SkillBand ? " percentile" : ""),
            column.Header, Places(column), LowerIsBetter(column));

    /// <summary>
    /// The current culture is used because this text is read by the user. For example, 1234.5 with
    /// one place reads "1,234.5" in en-GB.
    /// </summary>
    private static string Number(double value, PlayerColumn column) =>
        value.ToString("N" + Places(column), CultureInfo.CurrentCulture);

    /// <summary>
    /// The value a row shows for a column, or <c>null</c> where the grid shows nothing — so the
    /// chart and the caption can't disagree about what a column says.
    ///
    /// <para>Where the column has its own reader, the stored value goes through that reader.
    /// And a price the squad page's filters would call not-for-sale is not a price.</para>
    /// </summary>
    public static double? Shown(PlayerColumn column, double? stored)
    {
        if (stored is not { } value) return null;
        // This check runs on the stored value, before any reader, and looks only at its
        // whole-number part.
        if (column.Property == nameof(PlayerRow.AskingPriceGbp) && LikelyPriceColumns.IsNotForSale((long)value))
            return null;
        if (column.Reader is null) return value;

        // Through the catalogue's own reader, so the row carries THIS column's chosen position.
        var property = typeof(PlayerRow).GetProperty(column.Property, BindingFlags.Public | BindingFlags.Instance)!;
        // Convert.ChangeType cannot target a Nullable<T>, so the value is converted to the
        // underlying type. An int? property takes an int.
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        // A fresh row carries only this one property. A reader that looks at any other property
        // sees that property's default value.
        var row = new PlayerRow();
        // The invariant culture keeps the conversion independent of the user's locale.
        property.SetValue(row, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));

        // A reader returning null means the grid shows nothing, so no value is plotted.
        return column.Reader(row) is { } shown ? Convert.ToDouble(shown, CultureInfo.InvariantCulture) : null;
    }
}
