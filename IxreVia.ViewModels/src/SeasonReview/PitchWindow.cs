using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// The slice of the pitch a Season Review canvas draws: the whole pitch,
/// or a zoomed window around a set of positions.
///
/// This is a VIEW over the data, not a change to it — FM's coordinates
/// stay FM's, and this window only maps them onto the canvas.
/// </summary>
/// <param name="Left">First FM fraction shown — x.</param>
/// <param name="Top">First FM fraction shown — y.</param>
/// <param name="Width">Fraction of pitch width shown, x only.</param>
/// <param name="Height">Fraction of pitch height shown, y only.</param>
public sealed record PitchWindow(double Left, double Top, double Width, double Height)
{
    /// <summary>The whole pitch, unzoomed.</summary>
    public static PitchWindow Whole { get; } = new(0, 0, 1, 1);

    /// <summary>
    /// Never narrower than `0.42` of the pitch (about 44 m), nor shorter
    /// than `0.50` (34 m). A span below the minimum is widened about its
    /// middle.
    /// </summary>
    public const double MinWidth = 0.42;

    /// <summary>Least height held — see <see cref="MinWidth"/>.</summary>
    public const double MinHeight = 0.50;

    private const double PadX = 0.12;

    /// <summary>
    /// Deep enough past a defence to show the goalkeeper behind it.
    /// </summary>
    private const double PadY = 0.16;

    /// <summary>The pitch's own canvas width — the unit of every layout value.</summary>
    private const double DrawnWidth = 950;

    /// <summary>The depth the window draws at, whole window at 950 wide.</summary>
    public double DrawnHeight =>
        System.Math.Clamp(DrawnWidth * (Height * 68) / (Width * 105), 260, 560);

    /// <summary>
    /// The halfway line's `x` inside the window, or `null` when the
    /// window is all one side of it — so the fixed chrome stays true to
    /// the pitch behind it instead of floating over grass.
    /// </summary>
    public double? Halfway
    {
        get
        {
            // 0 and 1 themselves count as outside, so a halfway line on the window's very edge
            // draws nothing.
            var x = X(0.5);
            return x > 0 && x < 1 ? x : null;
        }
    }

    /// <summary>Whether the window draws the halfway line: <see cref="Halfway"/> has a value.</summary>
    public bool HasHalfway => Halfway is not null;

    /// <summary>The central axis's `y` inside the window.</summary>
    public double CentreTop => Y(0.5);

    /// <summary>
    /// The window around these FM positions: span each side, pad it, and
    /// hold the minimums. An empty set is the whole pitch.
    /// </summary>
    public static PitchWindow Around(IReadOnlyList<(double Left, double Top)> places)
    {
        // This also guards Min and Max below, which throw on an empty list.
        if (places.Count == 0)
        {
            return Whole;
        }

        // Lefts from 0.30 to 0.50 pad to 0.18–0.62, a span of 0.44, which already clears MinWidth.
        var (left, width) = Span(places.Min(p => p.Left) - PadX, places.Max(p => p.Left) + PadX, MinWidth);
        var (top, height) = Span(places.Min(p => p.Top) - PadY, places.Max(p => p.Top) + PadY, MinHeight);
        // Span returns both ends, so subtracting gives the sizes; each is at least its minimum, so
        // X and Y never divide by zero.
        return new PitchWindow(left, top, width - left, height - top);
    }

    /// <summary>
    /// Pad a span out to its minimum, then hold it on the pitch — a span
    /// that would overhang either side is shifted inside instead.
    /// </summary>
    private static (double From, double To) Span(double from, double to, double min)
    {
        // Widen about the middle: 0.40–0.60 with a 0.50 minimum becomes 0.25–0.75.
        if (to - from < min)
        {
            var mid = (from + to) / 2;
            from = mid - min / 2;
            to = mid + min / 2;
        }

        // Slide right by the overhang, keeping the length up to the whole pitch: −0.10–0.40
        // becomes 0–0.50.
        if (from < 0)
        {
            to = System.Math.Min(1, to - from);
            from = 0;
        }

        // The same slide leftwards; from stops at 0, so the result always lies within 0–1.
        if (to > 1)
        {
            from = System.Math.Max(0, from - (to - 1));
            to = 1;
        }

        return (from, to);
    }

    /// <summary>FM fraction to canvas fraction, x.</summary>
    public double X(double left) => (left - Left) / Width;

    /// <summary>FM fraction to canvas fraction, y.</summary>
    public double Y(double top) => (top - Top) / Height;
}
