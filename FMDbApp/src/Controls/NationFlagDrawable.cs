using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// Flag art for the nation keys (plus the European competition mark),
/// drawn from static shapes: filled rectangles and circles on an 18x12
/// grid, scaled into the target rect and clipped to rounded corners.
/// Unknown / absent label: Has() is false and the pill keeps its text.
internal sealed class NationFlagDrawable : IDrawable
{
    public string Nation { get; set; } = string.Empty;

    /// Dim wash when not lit.
    public bool IsLit { get; set; }

    public const float ArtWidth = 18f;
    public const float ArtHeight = 12f;
    private const float Corner = 2.5f;
    private const float Unlit = 0.7f;
    private static readonly Color WhiteRing = Color.FromRgba(255, 255, 255, 41);
    private static readonly Color GoldRing = Color.FromRgba(240, 180, 41, 115);

    private sealed record Band(
        RectF? Box = null, PointF? Centre = null, float Radius = 0f, string Hex = "#000000");

    /// <summary>
    /// Bands paint in array order, so each entry starts with a full-field box and later shapes
    /// cover it. Keys match case-insensitively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Band[]> Flags =
        new Dictionary<string, Band[]>(StringComparer.OrdinalIgnoreCase)
        {
            // A white field with a red cross (St George).
            ["England"] = [
                new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#F1F4F9"),
                new(Box: new(7.2f, 0, 3.6f, ArtHeight), Hex: "#CE1124"),
                new(Box: new(0, 4.2f, ArtWidth, 3.6f), Hex: "#CE1124"),
            ],
            ["Spain"] = [
                new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#C60B1E"),
                new(Box: new(0, 3, ArtWidth, 6), Hex: "#F1BF00"),
            ],
            ["Italy"] = [
                new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#F1F4F9"),
                new(Box: new(0, 0, 6, ArtHeight), Hex: "#008C45"),
                new(Box: new(ArtHeight, 0, 6, ArtHeight), Hex: "#CD212A"),
            ],
            ["Germany"] = [
                new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#16161A"),
                new(Box: new(0, 4, ArtWidth, 4), Hex: "#D01319"),
                new(Box: new(0, 8, ArtWidth, 4), Hex: "#FFCE00"),
            ],
            ["France"] = [
                new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#F1F4F9"),
                new(Box: new(0, 0, 6, ArtHeight), Hex: "#002395"),
                new(Box: new(ArtHeight, 0, 6, ArtHeight), Hex: "#ED2939"),
            ],
            ["Portugal"] = [
                new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#DA291C"),
                new(Box: new(0, 0, 7.2f, ArtHeight), Hex: "#046A38"),
                new(Centre: new(7.2f, 6), Radius: 2.7f, Hex: "#FFE900"),
                new(Centre: new(7.2f, 6), Radius: 1.3f, Hex: "#DA291C"),
            ],
            ["Europe"] = Europe(),
        };

    /// <summary>
    /// Null or empty labels return false before the lookup.
    /// </summary>
    public static bool Has(string label) =>
        !string.IsNullOrEmpty(label) && Flags.ContainsKey(label);

    public void Draw(ICanvas canvas, RectF rect)
    {
        // Null is mapped to empty because a dictionary lookup with a null key throws. A zero or
        // negative rect draws nothing.
        if (!Flags.TryGetValue(Nation ?? string.Empty, out var bands) ||
            rect.Width <= 0 || rect.Height <= 0)
            return;
        // A uniform scale keeps the 3:2 art ratio. For a 19x13 rect the scale is min(1.056, 1.083)
        // = 1.056, giving about 19x12.67, centred 0.17 down.
        var scale = Math.Min(rect.Width / ArtWidth, rect.Height / ArtHeight);
        var width = ArtWidth * scale;
        var height = ArtHeight * scale;
        var flag = new RectF(rect.X + (rect.Width - width) / 2,
            rect.Y + (rect.Height - height) / 2, width, height);

        canvas.SaveState();
        canvas.Alpha = IsLit ? 1f : Unlit;
        // The clip is set before Translate/Scale so it uses the target coordinates of the flag
        // rect. The bands that follow are in 18x12 art units.
        canvas.ClipPath(RoundedRect(flag, Corner));
        canvas.Translate(flag.X, flag.Y);
        canvas.Scale(scale, scale);
        foreach (var band in bands)
        {
            canvas.FillColor = Color.FromArgb(band.Hex);
            // Centre is checked first, so a band that has a Centre draws a circle even if it also
            // has a Box.
            if (band.Centre is { } at)
                canvas.FillEllipse(at.X - band.Radius, at.Y - band.Radius,
                    band.Radius * 2, band.Radius * 2);
            else if (band.Box is { } box)
                canvas.FillRectangle(box);
        }
        // Restoring here lifts the clip, so the half of the 1-unit stroke that falls outside the
        // flag rect is not cut off.
        canvas.RestoreState();

        // The edge around the finished flag rect: white at rest, gold when lit.
        canvas.SaveState();
        // The restore above reset Alpha, so the dimming is applied again.
        canvas.Alpha = IsLit ? 1f : Unlit;
        canvas.StrokeColor = IsLit ? GoldRing : WhiteRing;
        canvas.StrokeSize = 1;
        canvas.DrawRoundedRectangle(flag, Corner);
        canvas.RestoreState();
    }

    private static PathF RoundedRect(RectF rect, float radius)
    {
        var path = new PathF();
        path.AppendRoundedRectangle(rect, radius, false);
        return path;
    }

    /// A ring of twelve yellow dots around a blue field, the first at the
    /// top and the rest following clockwise.
    private static Band[] Europe()
    {
        var bands = new List<Band>
        {
            new(Box: new(0, 0, ArtWidth, ArtHeight), Hex: "#003399"),
        };
        for (var i = 0; i < 12; i++)
        {
            // Steps are 30 degrees. i=0 gives (9, 2.6) at the top and i=3 gives (12.4, 6). With y
            // pointing down this runs clockwise. Ring 3.4 plus dot 0.9 stays inside the 6-unit
            // half-height.
            var angle = i * MathF.PI / 6;
            bands.Add(new(Centre: new(9 + 3.4f * MathF.Sin(angle),
                    6 - 3.4f * MathF.Cos(angle)),
                Radius: 0.9f, Hex: "#FFCC00"));
        }
        return bands.ToArray();
    }
}
