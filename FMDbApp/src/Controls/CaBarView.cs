using System;
using System.Linq;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// Ability range bar: a Min–Max track with filled segments for Current, Projected, Planned and ProjectedTarget,
/// a league-best needle, and optional figure labels. When Max does not exceed Min, the scale is widened to one
/// point so the marks stay drawable.
/// </summary>
public sealed class CaBarView : GraphicsView
{
    /// <summary>
    /// Every int? property here is nullable with a null default, and any change copies all values
    /// into the drawable and redraws.
    /// </summary>
    public static readonly BindableProperty MinProperty = Create(nameof(Min));
    public static readonly BindableProperty MaxProperty = Create(nameof(Max));
    public static readonly BindableProperty CurrentProperty = Create(nameof(Current));
    public static readonly BindableProperty ProjectedProperty = Create(nameof(Projected));
    public static readonly BindableProperty LeagueBestProperty = Create(nameof(LeagueBest));
    public static readonly BindableProperty PlannedProperty = Create(nameof(Planned));
    public static readonly BindableProperty ProjectedTargetProperty = Create(nameof(ProjectedTarget));
    /// <summary>Colour of the ProjectedTarget segment and figure.</summary>
    public static Color Violet { get; } = Color.FromArgb("#9D8CFF");
    public static readonly BindableProperty ThicknessProperty = BindableProperty.Create(
        nameof(Thickness), typeof(double), typeof(CaBarView), 5d, BindingMode.TwoWay, propertyChanged: (b, _, _) => ((CaBarView)b).Redraw());
    public static readonly BindableProperty ShowsLabelsProperty = BindableProperty.Create(
        nameof(ShowsLabels), typeof(bool), typeof(CaBarView), false, BindingMode.TwoWay, propertyChanged: (b, _, _) => ((CaBarView)b).Redraw());

    private readonly BarDrawable _drawable = new();

    public CaBarView()
    {
        Drawable = _drawable;
        HeightRequest = 14;
        BackgroundColor = Colors.Transparent;
    }

    public int? Min { get => (int?)GetValue(MinProperty); set => SetValue(MinProperty, value); }
    public int? Max { get => (int?)GetValue(MaxProperty); set => SetValue(MaxProperty, value); }
    public int? ProjectedTarget { get => (int?)GetValue(ProjectedTargetProperty); set => SetValue(ProjectedTargetProperty, value); }
    public int? Planned { get => (int?)GetValue(PlannedProperty); set => SetValue(PlannedProperty, value); }
    public int? Current { get => (int?)GetValue(CurrentProperty); set => SetValue(CurrentProperty, value); }
    public int? Projected { get => (int?)GetValue(ProjectedProperty); set => SetValue(ProjectedProperty, value); }
    public int? LeagueBest { get => (int?)GetValue(LeagueBestProperty); set => SetValue(LeagueBestProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public bool ShowsLabels { get => (bool)GetValue(ShowsLabelsProperty); set => SetValue(ShowsLabelsProperty, value); }

    private static BindableProperty Create(string name) => BindableProperty.Create(
        name, typeof(int?), typeof(CaBarView), null, BindingMode.TwoWay,
        propertyChanged: (b, _, _) => ((CaBarView)b).Redraw());

    /// <summary>
    /// The drawable keeps no link to the view, so every property is copied on each change, not just
    /// the one that changed.
    /// </summary>
    private void Redraw()
    {
        _drawable.Min = Min ?? 0;
        // An unset Max means 200. Max is kept at least Min + 1 so the division in X never has a
        // zero divisor, e.g. Min 150, Max 120 gives a scale of 150–151.
        _drawable.Max = Math.Max(Max ?? 200, _drawable.Min + 1);
        _drawable.Current = Current; _drawable.Projected = Projected; _drawable.LeagueBest = LeagueBest;
        _drawable.Planned = Planned;
        _drawable.ProjectedTarget = ProjectedTarget;
        _drawable.Thickness = (float)Thickness;
        _drawable.ShowsLabels = ShowsLabels;
        Invalidate();
    }

    private sealed class BarDrawable : IDrawable
    {
        public int Min { get; set; }
        public int Max { get; set; } = 200;
        public int? Current { get; set; }
        public int? Projected { get; set; }
        public int? LeagueBest { get; set; }
        public int? Planned { get; set; }
        public int? ProjectedTarget { get; set; }
        public float Thickness { get; set; } = 5f;
        public bool ShowsLabels { get; set; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            float barHeight = Thickness;
            float discWidth = Math.Max(4f, Thickness * 0.6f);                 // half-width of the league-best marker
            float top = rect.Bottom - barHeight;                              // thickness grows upward from the bottom edge
            // The scale starts 7 points in, past the two slanted strokes, which reach rect.X +
            // 6.5.
            float left = rect.X + 7f, width = rect.Right - left;

            // The Min–Max scale track.
            canvas.SetFillPaint(new LinearGradientPaint(
                [new(0f, ThemeColors.Surface3), new(0.85f, ThemeColors.Surface3), new(1f, ThemeColors.Surface3.WithAlpha(0f))],
                new(0d, 0.5), new(1d, 0.5)), new RectF(rect.X, top, rect.Width, barHeight));
            canvas.FillRoundedRectangle(rect.X, top, rect.Width, barHeight, barHeight / 2.5f);

            // Maps a value to its x, pinning values outside Min–Max to the ends. With Min 0, Max
            // 200, left 7 and width 100, a value of 150 maps to 82.
            float X(int value) => left + width * Math.Clamp(value - Min, 0, Max - Min) / (Max - Min);
            // Filled segment from the bar's start to the value's mark, fading in from a translucent left edge.
            void Disc(int value, Color color)
            {
                float x = X(value);
                // The opaque stop sits 7 points from the start as a fraction of the segment
                // length. The floor of 8 keeps it below 1, e.g. a 70-point segment puts it at 0.1.
                canvas.SetFillPaint(new LinearGradientPaint(
                    [new(0f, color.WithAlpha(0.25f)), new(7f / Math.Max(8f, x - rect.X), color)],
                    new(0d, 0.5), new(1d, 0.5)), new RectF(rect.X, top, x - rect.X, barHeight));
                // Every segment starts at rect.X, so each one drawn later covers the start of the
                // ones before it.
                canvas.FillRoundedRectangle(rect.X, top, x - rect.X, barHeight, barHeight / 2.5f);
            }
            // Drawn back→front: the largest value first, so the shorter segments stay visible on top.
            foreach ((int? value, Color color) in new[]
                     { (Planned, ThemeColors.Accent), (Projected, ThemeColors.Gold), (ProjectedTarget, CaBarView.Violet) }.Where(b => b.Item1 > Current).OrderByDescending(b => b.Item1))
                Disc((int)value!, color);
            // Current is drawn last so it sits on top. Zero or negative values draw no segment.
            if (Current is { } cur && cur > 0)
            {
                Disc(cur, ThemeColors.Green);
            }
            canvas.StrokeColor = ThemeColors.Surface;
            canvas.StrokeSize = 1.6f;
            // Two short slanted strokes at the start of the scale.
            foreach (float holeX in new[] { rect.X + 2.5f, rect.X + 5f })
                canvas.DrawLine(holeX - 1.5f, rect.Bottom + 0.5f, holeX + 1.5f, top - 1.5f);
            // With labels on, the early return skips the triangle marker, because DrawLabels draws
            // its own needle and pill.
            if (ShowsLabels)
            {
                DrawLabels(canvas, rect, top, X);
                return;
            }
            // The league-best marker is a downward triangle on the top edge. discWidth is both its
            // half-width and its height.
            if (LeagueBest is { } lb)
            {
                float x = X(lb);
                canvas.StrokeColor = ThemeColors.TextHeading;
                canvas.StrokeSize = 1.5f;
                canvas.DrawLine(x, top - 1, x, rect.Bottom);
                PathF tri = new();
                tri.MoveTo(x - discWidth, rect.Y);
                tri.LineTo(x + discWidth, rect.Y);
                tri.LineTo(x, rect.Y + discWidth);
                tri.Close();
                canvas.FillColor = ThemeColors.TextHeading;
                canvas.FillPath(tri);
            }
        }

        /// <summary>
        /// The figure row: a league-best needle and pill, then the Current, Projected, Planned and ProjectedTarget
        /// figures, skipping any figure that would overlap the previous one.
        /// </summary>
        private void DrawLabels(ICanvas canvas, RectF rect, float top, Func<int, float> x)
        {
            float figuresTop = top - 12 - 3f;  // the figure row's own height, 3 points above the bar
            if (LeagueBest is { } leagueBest)
            {
                // A top-aligned pill, drawn before the figures.
                float lx = x(leagueBest);
                canvas.StrokeColor = ThemeColors.TextHeading;
                canvas.StrokeSize = 1.5f;
                // The needle starts at rect.Y + 15, just under the 15-point-high pill.
                canvas.DrawLine(lx, rect.Y + 15, lx, rect.Bottom);
                string pillText = $"League best {leagueBest}";
                // The 92-point pill is centred on the needle and kept inside the view. In a view
                // narrower than 92 points it starts at the left edge.
                float pillX = Math.Clamp(lx - 46, rect.X, Math.Max(rect.X, rect.Right - 92));
                canvas.FillColor = ThemeColors.Surface2;
                canvas.FillRoundedRectangle(pillX, rect.Y, 92, 15, 7);
                canvas.StrokeColor = ThemeColors.Gold.WithAlpha(0.6f);
                canvas.StrokeSize = 1;
                canvas.DrawRoundedRectangle(pillX, rect.Y, 92, 15, 7);
                canvas.FontColor = ThemeColors.Gold;
                canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
                canvas.FontSize = 9.5f;   // figure-row size
                canvas.DrawString(pillText, pillX, rect.Y, 92, 15, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
            canvas.FontSize = 9.5f;
            // This is the x of the last figure drawn. A figure within 24 points of it is skipped,
            // since figures are 40 points wide.
            float? lastLabel = null;
            static void Label(int? value, Color color, ref float? lastLabel, Func<int, float> x, ICanvas canvas, float figuresTop)
            {
                // Null and non-positive values draw nothing and leave lastLabel unchanged.
                if (value is not ({ } v and > 0)) return;
                float cx = x(v);
                // Only the last drawn figure is checked, not every earlier one.
                if (lastLabel is { } last && Math.Abs(cx - last) < 24) return;
                lastLabel = cx;
                canvas.FontColor = color;
                canvas.DrawString(v.ToString(System.Globalization.CultureInfo.InvariantCulture), cx - 20, figuresTop, 40, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
            // Current first; the others only when they lie above it.
            Label(Current, ThemeColors.Green, ref lastLabel, x, canvas, figuresTop);
            // A null Current counts as 0 here, so any positive value qualifies.
            if (Projected is { } p1 && p1 > (Current ?? 0)) Label(p1, ThemeColors.Gold, ref lastLabel, x, canvas, figuresTop);
            if (Planned is { } p2 && p2 > (Current ?? 0)) Label(p2, ThemeColors.AccentLight, ref lastLabel, x, canvas, figuresTop);
            if (ProjectedTarget is { } p3 && p3 > (Current ?? 0)) Label(p3, CaBarView.Violet, ref lastLabel, x, canvas, figuresTop);
        }
    }
}
