using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

// A honeycomb backdrop drawn behind page content: pointy-topped hexagons of radius 30,
// every other column offset by half a row, their stroke fading out from near the top
// centre, with three soft coloured glows on top.
public sealed class HexFieldView : GraphicsView
{
    public HexFieldView()
    {
        Drawable = new FieldDrawable();
        InputTransparent = true;           // reports no gestures — taps reach whatever sits over it
        BackgroundColor = Colors.Transparent;
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
    }

    private sealed class FieldDrawable : IDrawable
    {
        /// <summary>
        /// Half a hexagon's width, 30·cos30°. Neighbours sit 51.96 apart in a row and 25.98 across
        /// with a 45 shift, so the cells tile without gaps.
        /// </summary>
        private const float ColumnPitch = 25.98f;
        private const float RowPitch = 90f;   // alternate columns are offset by half of this
        private const float Radius = 30f;
        private const float StrokeAlpha = 0.13f;

        public void Draw(ICanvas canvas, RectF rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            DrawTiling(canvas, rect);
            DrawGlows(canvas, rect);
        }

        private static void DrawTiling(ICanvas canvas, RectF rect)
        {
            canvas.StrokeSize = 1.15f;
            float cx = rect.Left + rect.Width * 0.5f;
            float cy = rect.Top + rect.Height * 0.04f;   // fade centred near the top so that area is brightest
            // The loops run one column past cols and from row -1, so cells that straddle the edges
            // are still drawn. For example, a width of 390 gives 16 columns and draws columns 0 to
            // 16.
            int cols = (int)MathF.Ceiling(rect.Width / ColumnPitch);
            int rows = (int)MathF.Ceiling(rect.Height / RowPitch);
            for (int c = 0; c <= cols; c++)
            {
                float x = rect.Left + c * ColumnPitch;
                float phase = (c & 1) == 0 ? 0f : 45f;
                for (int r = -1; r <= rows; r++)
                {
                    float y = rect.Top + phase + r * RowPitch;
                    // Offsets are scaled by the rect's width and height separately, so the fade is
                    // elliptical in pixels on a non-square view.
                    float fade = StrokeAlpha * Fade((x - cx) / rect.Width, (y - cy) / rect.Height);
                    if (fade <= 0.004f) continue;
                    canvas.StrokeColor = ThemeColors.AccentLight.WithAlpha(fade);
                    canvas.DrawPath(Hexagon(x, y));
                }
            }
        }

        // Radial falloff from the fade centre: 1 at the centre, never below 0.28.
        private static float Fade(float dx, float dy)
        {
            // Dividing by 1.18 makes the floor start 1.18 view-lengths out. Both branches give
            // 0.62 at d = 0.55, so the falloff is continuous.
            float d = MathF.Sqrt(dx * dx + dy * dy) / 1.18f;
            if (d <= 0) return 1f;
            if (d >= 1) return 0.28f;
            return d <= 0.55f ? 1f - 0.38f * (d / 0.55f)
                              : 0.62f - 0.34f * ((d - 0.55f) / 0.45f);
        }

        // A pointy-topped hexagon centred on (cx, cy).
        private static PathF Hexagon(float cx, float cy)
        {
            const float yStep = Radius * 0.5f;   // 15 = ColumnPitch*tan30°
            var path = new PathF();
            path.MoveTo(cx, cy - Radius);
            path.LineTo(cx + ColumnPitch, cy - yStep);
            path.LineTo(cx + ColumnPitch, cy + yStep);
            path.LineTo(cx, cy + Radius);
            path.LineTo(cx - ColumnPitch, cy + yStep);
            path.LineTo(cx - ColumnPitch, cy - yStep);
            path.Close();
            return path;
        }

        private static void DrawGlows(ICanvas canvas, RectF rect)
        {
            // The glows are drawn after the tiling so their colour sits over the strokes.
            Glow(canvas, rect.Left + 150f, rect.Top + Radius, 360f, ThemeColors.Accent.WithAlpha(0.30f));
            Glow(canvas, rect.Right - 60f, rect.Bottom - 40f, 320f, ThemeColors.Danger.WithAlpha(0.16f));
            Glow(canvas, rect.Right - 10f, rect.Top + rect.Height * 0.38f + 210f, 210f,
                ThemeColors.Accent.WithAlpha(0.13f));
        }

        private static void Glow(ICanvas canvas, float cx, float cy, float radius, Color colour)
        {
            // The gradient reaches zero alpha at the rect's edge, so the visible glow extends well
            // beyond radius. A radius of 360 gives a 1020-wide square.
            float outset = radius + 150f;
            var rect = new RectF(cx - outset, cy - outset, outset * 2, outset * 2);
            // Centre and radius are relative to the rect, so a radius of 0.5 ends the gradient
            // exactly at the filled ellipse's boundary.
            canvas.SetFillPaint(new RadialGradientPaint
            {
                Center = new Point(0.5, 0.5),
                Radius = 0.5,
                GradientStops = new[]
                {
                    new PaintGradientStop(0f, colour),
                    new PaintGradientStop(0.45f, colour.WithAlpha(colour.Alpha * 0.5f)),
                    new PaintGradientStop(1f, colour.WithAlpha(0f)),
                }
            }, rect);
            canvas.FillEllipse(rect);
        }
    }
}
