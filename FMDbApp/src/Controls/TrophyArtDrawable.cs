/*
 * Draws a list of shapes into a fixed design space that is scaled uniformly and centred in the
 * target rectangle. Each shape is either stroked, when its StrokeWidth is positive, or filled with
 * a cached gradient paint or a solid colour. When IsWon is false, every shape's alpha is cut to
 * 0.7 of its opacity and every colour goes through one 3x3 colour matrix. That matrix is composed
 * once from CSS-style filter steps. Path strings are parsed once and cached in a static concurrent
 * dictionary that all instances share.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// Draws a medal design from a list of shapes with MAUI graphics. Each shape carries its
/// own path or box, gradient ink or solid colour, opacity and optional clip.
/// </summary>
internal sealed class TrophyArtDrawable : IDrawable
{
    /// <summary>
    /// Alpha multiplier for the unwon state; a shape at opacity 0.5 is drawn at 0.7 * 0.5 = 0.35.
    /// </summary>
    const float Unwon = 0.7f;
    /// <summary>
    /// Gradient stops for each ink, with offsets rising from 0 to 1. Each ramp becomes two paints
    /// in Paints: one with these colours and one with the colours passed through Dim.
    /// </summary>
    static readonly IReadOnlyDictionary<ArtInk, (float Offset, string Colour)[]> Ramps = new Dictionary<ArtInk, (float, string)[]>
    {
        [ArtInk.Silver]     = new[] { (0f, "#5A6884"), (0.16f, "#A9B7CF"), (0.34f, "#F4F8FF"), (0.56f, "#B4C1D7"), (0.79f, "#687692"), (1f, "#96A4BE") },
        [ArtInk.SilverDeep] = new[] { (0f, "#44506B"), (0.30f, "#93A1BB"), (0.60f, "#66738F"), (1f, "#4B5772") },
        [ArtInk.Gold]       = new[] { (0f, "#7A5308"), (0.18f, "#E9C86E"), (0.36f, "#FFEEB8"), (0.58f, "#F0B429"), (0.82f, "#8A5E0B"), (1f, "#C28B14") },
        [ArtInk.Plinth]     = new[] { (0f, "#0F1626"), (0.35f, "#2B3654"), (0.70f, "#182033"), (1f, "#0E1523") },
        [ArtInk.PlinthLight] = new[] { (0f, "#131B2C"), (0.38f, "#33415F"), (1f, "#111827") }
    };
    /// <summary>
    /// Keyed by the exact path string with ordinal comparison. GetOrAdd may run the parser more
    /// than once under contention, but only one result is kept.
    /// </summary>
    static readonly ConcurrentDictionary<string, PathF> Paths = new(StringComparer.Ordinal);
    /// <summary>
    /// Must stay declared above Paints: static initializers run in textual order, and building
    /// Paints calls Dim, which reads Filter.
    /// </summary>
    static readonly float[] Filter = BuildFilter();

    /// <summary>Horizontal gradients per ink and won state, built once.</summary>
    static readonly IReadOnlyDictionary<(ArtInk Ink, bool Won), LinearGradientPaint> Paints = Ramps
        .SelectMany(ramp => new[] { true, false }.Select(won => (ramp.Key, won, ramp.Value)))
        .ToDictionary(
            entry => (entry.Key, entry.won),
            entry => new LinearGradientPaint
            {
                StartPoint = new(0, 0), EndPoint = new(1, 0),
                GradientStops = entry.Value.Select(stop => new PaintGradientStop(stop.Offset, entry.won ? Color.FromArgb(stop.Colour) : Dim(Color.FromArgb(stop.Colour)))).ToArray()
            });
    /// <summary>
    /// Selects the bright or dimmed paints and colours, and the full or reduced alpha, on every
    /// draw.
    /// </summary>
    public bool IsWon { get; set; }
    /// <summary>
    /// Defaults to empty, so Draw returns at once until shapes are assigned.
    /// </summary>
    public IReadOnlyList<ArtShape> Shapes { get; set; } = Array.Empty<ArtShape>();

    /// Uniform 120x150 design scale; clipping is applied per shape through a saved
    /// state, so no clip outlives the shape it belongs to.
    public void Draw(ICanvas canvas, RectF rect)
    {
        // An empty list or a zero-size rectangle would give nothing visible or a zero scale, so
        // the frame is skipped.
        if (Shapes.Count == 0 || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        const float width = TrophyArt.Width;
        const float height = TrophyArt.Height;
        // Fit by the tighter axis. Example: a rectangle twice the design width and equal to the
        // design height gives scale min(2, 1) = 1, and the x offset below is (2W - W) / 2 = W / 2,
        // so the art is centred.
        var scale = Math.Min(rect.Width / width, rect.Height / height);
        canvas.SaveState();
        // The offset includes rect.X and rect.Y, so the art follows a rectangle that does not
        // start at the origin.
        canvas.Translate(rect.X + (rect.Width - width * scale) / 2f, rect.Y + (rect.Height - height * scale) / 2f);
        canvas.Scale(scale, scale);

        foreach (var shape in Shapes)
        {
            DrawShape(canvas, shape);
        }

        // Pairs with the SaveState above, so the translate and scale do not carry over to later
        // drawing on this canvas.
        canvas.RestoreState();
    }

    void DrawShape(ICanvas canvas, ArtShape shape)
    {
        var clipped = shape.Clip is not null;
        if (clipped)
        {
            canvas.SaveState();
            // The clip path shares the cache with shape paths. The matching RestoreState below
            // removes it before the next shape.
            canvas.ClipPath(Path(shape.Clip!));
        }

        // Won shapes use their own opacity; unwon ones are reduced by Unwon.
        canvas.Alpha = (IsWon ? 1f : Unwon) * shape.Opacity;
        // A shape with a positive StrokeWidth is only outlined and is never filled.
        if (shape.StrokeWidth > 0)
        {
            Stroke(canvas, shape);
        }
        else
        {
            Fill(canvas, shape);
        }

        // Reset so the shape's opacity does not leak into the rest of the frame.
        canvas.Alpha = 1f;
        if (clipped)
        {
            canvas.RestoreState();
        }
    }

    void Fill(ICanvas canvas, ArtShape shape)
    {
        // Bounds are computed first because the gradient is mapped onto them, running from the
        // left edge to the right edge of the shape.
        var bounds = Bounds(shape);
        if (shape.Ink is { } ink)
        {
            // Every ink used by a shape needs an entry in Ramps. Paints holds both won states for
            // each such ink, and an ink missing there throws KeyNotFoundException.
            canvas.SetFillPaint(Paints[(ink, IsWon)], bounds);
        }
        else
        {
            // With no ink, Solid is used. It still goes through Colour, so it is dimmed when unwon
            // and becomes transparent when null.
            canvas.FillColor = Colour(shape.Solid!);
        }

        // Geometry precedence: a path wins, then a centred ellipse, then a rounded box when Radius
        // is positive, and otherwise a plain box. Radius only rounds corners here; ellipses use
        // Radii.
        if (shape.Path is { } data) canvas.FillPath(Path(data));
        else if (shape.Centre is not null) canvas.FillEllipse(bounds);
        else if (shape.Radius > 0) canvas.FillRoundedRectangle(bounds, shape.Radius);
        else canvas.FillRectangle(bounds);
    }

    void Stroke(ICanvas canvas, ArtShape shape)
    {
        // Strokes always use the solid colour; gradient inks apply only to fills.
        canvas.StrokeColor = Colour(shape.Solid!);
        canvas.StrokeSize = shape.StrokeWidth;
        // Round caps only matter on open paths such as lines; closed shapes look the same with
        // either cap.
        canvas.StrokeLineCap = shape.RoundCap ? LineCap.Round : LineCap.Butt;

        // Uses the same geometry precedence as Fill, so one shape description can be filled or
        // stroked.
        if (shape.Path is { } data) canvas.DrawPath(Path(data));
        else if (shape.Centre is not null) canvas.DrawEllipse(Bounds(shape));
        else if (shape.Radius > 0) canvas.DrawRoundedRectangle(Bounds(shape), shape.Radius);
        else canvas.DrawRectangle(Bounds(shape));
    }

    /// <summary>
    /// A null colour becomes transparent, so a shape with neither ink nor solid colour draws
    /// nothing visible.
    /// </summary>
    Color Colour(Color solid) => solid is null ? Colors.Transparent : IsWon ? solid : Dim(solid);

    /// Centred ellipses span their radii; everything else carries its own box or
    /// takes its path's bounds.
    static RectF Bounds(ArtShape shape) => shape.Centre is { } centre
        ? new RectF(centre.X - shape.Radii.Width, centre.Y - shape.Radii.Height,
            shape.Radii.Width * 2f, shape.Radii.Height * 2f)
        : shape.Box ?? Path(shape.Path!).Bounds;

    /// <summary>
    /// The string is parsed with PathBuilder on first use; later calls with the same string reuse
    /// the parsed PathF.
    /// </summary>
    static PathF Path(string data) => Paths.GetOrAdd(data, value => new PathBuilder().BuildPath(value));

    /// The unwon dimming is `filter: grayscale(100%) brightness(.62) sepia(.4)
    /// hue-rotate(178deg) saturate(2.1)` in CSS order. The five colour matrix
    /// operations below are their composition.
    static Color Dim(Color colour)
    {
        // Each output channel is one matrix row dotted with (r, g, b). The result is clamped
        // because the saturate step can push values outside 0..1. Alpha passes through unchanged.
        var m = Filter;
        var r = colour.Red;
        var g = colour.Green;
        var b = colour.Blue;
        return new Color(
            Math.Clamp(m[0] * r + m[1] * g + m[2] * b, 0f, 1f),
            Math.Clamp(m[3] * r + m[4] * g + m[5] * b, 0f, 1f),
            Math.Clamp(m[6] * r + m[7] * g + m[8] * b, 0f, 1f),
            colour.Alpha);
    }

    /// <summary>
    /// Each later step is multiplied on the left of the running product, so the earliest step
    /// (grayscale) acts first on a colour. For white, grayscale gives 0.2126 + 0.7152 + 0.0722 = 1
    /// per channel, and brightness then leaves 0.62.
    /// </summary>
    static float[] BuildFilter()
    {
        var grayscale = Grayscale();
        var brightness = Multiply(Brightness(0.62f), grayscale);
        var sepia = Multiply(Sepia(0.4f), brightness);
        var hue = Multiply(HueRotate(178f), sepia);
        return Multiply(Saturate(2.1f), hue);
    }

    /// <summary>
    /// Every row holds the same Rec. 709 luminance weights, so all three output channels are equal.
    /// </summary>
    static float[] Grayscale() =>
    [
        0.2126f, 0.7152f, 0.0722f,
        0.2126f, 0.7152f, 0.0722f,
        0.2126f, 0.7152f, 0.0722f
    ];

    /// <summary>
    /// Diagonal matrix that scales each channel by the same amount.
    /// </summary>
    static float[] Brightness(float amount) => [amount, 0, 0, 0, amount, 0, 0, 0, amount];

    /// <summary>
    /// Blends between identity and the full sepia matrix. At amount 0 the inverse is 1 and the
    /// first entry is 0.393 + 0.607 = 1. At 0.4 the inverse is 0.6 and the first entry is 0.393 +
    /// 0.3642 = 0.7572.
    /// </summary>
    static float[] Sepia(float amount)
    {
        var inverse = 1 - amount;
        return
        [
            0.393f + 0.607f * inverse, 0.769f - 0.769f * inverse, 0.189f - 0.189f * inverse,
            0.349f - 0.349f * inverse, 0.686f + 0.314f * inverse, 0.168f - 0.168f * inverse,
            0.272f - 0.272f * inverse, 0.534f - 0.534f * inverse, 0.131f + 0.869f * inverse
        ];
    }

    /// <summary>
    /// Amount 1 is the identity (0.213 + 0.787 = 1). Above 1 the image is oversaturated: 2.1 makes
    /// the first entry 0.213 + 1.6527 = 1.8657, which is why Dim clamps.
    /// </summary>
    static float[] Saturate(float amount) =>
    [
        0.213f + 0.787f * amount, 0.715f - 0.715f * amount, 0.072f - 0.072f * amount,
        0.213f - 0.213f * amount, 0.715f + 0.285f * amount, 0.072f - 0.072f * amount,
        0.213f - 0.213f * amount, 0.715f - 0.715f * amount, 0.072f + 0.928f * amount
    ];

    /// <summary>
    /// At 0 degrees cos is 1 and sin is 0, which yields the identity. The angle is converted to
    /// radians for MathF.
    /// </summary>
    static float[] HueRotate(float degrees)
    {
        var radians = degrees * MathF.PI / 180f;
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        return
        [
            0.213f + cos * 0.787f - sin * 0.213f,    0.715f - cos * 0.715f - sin * 0.715f, 0.072f - cos * 0.072f + sin * 0.928f,
            0.213f - cos * 0.213f + sin * 0.143f,    0.715f + cos * 0.285f + sin * 0.140f, 0.072f - cos * 0.072f - sin * 0.283f,
            0.213f - cos * 0.213f - sin * 0.787f,    0.715f - cos * 0.715f + sin * 0.715f, 0.072f + cos * 0.928f + sin * 0.072f
        ];
    }

    /// Both operands are row-vector matrices, so the filter chain composes left to right.
    static float[] Multiply(float[] left, float[] right)
    {
        // Row-major 3x3 product: entry (row, column) is the dot product of left's row with right's
        // column. A new array is returned, so neither operand is changed.
        var product = new float[9];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
            {
                product[row * 3 + column] = left[row * 3] * right[column]
                    + left[row * 3 + 1] * right[3 + column]
                    + left[row * 3 + 2] * right[6 + column];
            }
        }

        return product;
    }
}
