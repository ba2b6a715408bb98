/*
 * Paints one score ring. A grey track circle is drawn first, then for ability rings an optional
 * faded arc from the value up to Extra. The solid arc runs from 12 o'clock to Value's percentage,
 * and Text is drawn centred. Every property is read fresh on each Draw.
 */
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;

namespace FMDbApp.Controls;

public sealed partial class MiniRingView
{
    // The ring's drawn state.
    private sealed class RingDrawable : IDrawable
    {
        public double? Value { get; set; }
        public double? Extra { get; set; }
        public double Maximum { get; set; } = 100;
        public double Diameter { get; set; } = 26;
        public string Text { get; set; } = string.Empty;
        public bool IsAbility { get; set; }
        public Color Tone { get; set; } // null = the scale colour, or green for ability

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            float d = (float)Diameter;
            // At the default diameter of 26, the stroke is 3 and the radius is (26 - 3) / 2 - 0.5
            // = 11 around centre 13, so the stroke's outer edge stays inside the view.
            float stroke = d < 30 ? 3 : 4;
            float radius = (d - stroke) / 2f - 0.5f;
            float c = d / 2f;

            canvas.StrokeSize = stroke;
            canvas.StrokeLineCap = LineCap.Butt;
            canvas.StrokeColor = ThemeColors.RingTrack;
            canvas.DrawEllipse(c - radius, c - radius, radius * 2, radius * 2);

            double fill = Percent(Value);
            // A Tone overrides everything. Otherwise ability rings are green, and other rings take
            // the scale colour of Value, with null treated as 0.
            Color color = Tone ?? (IsAbility ? ThemeColors.Green : ThemeColors.ScaleColor(Value ?? 0, Maximum));

            // The faded arc covers fill to Extra and is drawn before the solid arc so the solid
            // one paints over it. It appears only when Extra's percent exceeds the value's.
            if (IsAbility && Extra is { } max && Percent(max) > fill)
            {
                canvas.StrokeColor = color.WithAlpha(0.38f);
                canvas.DrawPath(Arc(c, radius, fill, Percent(max)));
            }
            if (fill > 0)
            {
                canvas.StrokeColor = color;
                canvas.DrawPath(Arc(c, radius, 0, fill));
            }

            canvas.FontColor = Value is null ? ThemeColors.TextMoreMuted : ThemeColors.TextHeading;
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
            // Three or more characters get the smaller font. At a diameter of 26 that is 8.32
            // instead of 9.88.
            canvas.FontSize = Text.Length >= 3 ? d * 0.32f : d * 0.38f;
            canvas.DrawString(Text, 0, 0, d, d, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        /// <summary>
        /// A null value or a Maximum of zero or below gives 0. Results clamp to 0 through 100, so
        /// 150 of 100 gives 100.
        /// </summary>
        private double Percent(double? value) =>
            value is { } v && Maximum > 0 ? Math.Clamp(v / Maximum * 100, 0, 100) : 0;

        // A clockwise arc polyline, 0% at 12 o'clock, in steps of at most 6°.
        private static PathF Arc(float center, float radius, double fromPercent, double toPercent)
        {
            double from = -90 + fromPercent * 3.6, sweep = (toPercent - fromPercent) * 3.6;
            // A sweep of 180 degrees (50%) gives 30 segments, and at least 2 segments are always
            // used.
            int steps = Math.Max(2, (int)Math.Ceiling(sweep / 6));
            var path = new PathF();
            for (int i = 0; i <= steps; i++)
            {
                // Starting at -90 degrees puts 0% at the top. Because canvas y grows downward,
                // rising angles move clockwise.
                double angle = (from + sweep * i / steps) * Math.PI / 180;
                float x = (float)(center + radius * Math.Cos(angle));
                float y = (float)(center + radius * Math.Sin(angle));
                if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            return path;
        }
    }
}
