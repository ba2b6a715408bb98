using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// A small trend line: one point per gauge month, left to right. A null point is a gap (no reading, so the line is broken across it).
/// </summary>
public sealed class SparklineView : GraphicsView, IDrawable
{
    /// <summary>The headline number per point; null where there is no reading.</summary>
    public static readonly BindableProperty PointsProperty = BindableProperty.Create(
        nameof(Points), typeof(IReadOnlyList<double?>), typeof(SparklineView), null,
        BindingMode.OneWay, propertyChanged: Redraw);

    /// <summary>The point to emphasise - the one the panel above is showing; -1 for none.</summary>
    public static readonly BindableProperty SelectedProperty = BindableProperty.Create(
        nameof(Selected), typeof(int), typeof(SparklineView), -1,
        BindingMode.OneWay, propertyChanged: Redraw);

    public SparklineView()
    {
        // The view is its own drawable, so Invalidate re-runs Draw below.
        Drawable = this;
        // A GraphicsView with no height request collapses to zero and draws nothing.
        HeightRequest = 40;
    }

    public IReadOnlyList<double?> Points
    {
        get => (IReadOnlyList<double?>)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public int Selected
    {
        get => (int)GetValue(SelectedProperty);
        set => SetValue(SelectedProperty, value);
    }

    /// <summary>
    /// Changes to Points or Selected both repaint. Only a new value counts, so changing the items
    /// of a list already bound does not repaint.
    /// </summary>
    private static void Redraw(BindableObject bindable, object oldValue, object newValue) =>
        ((SparklineView)bindable).Invalidate();

    public void Draw(ICanvas canvas, RectF rect)
    {
        var points = Points;
        // A baseline every trend has, drawn first as the line's floor.
        canvas.StrokeColor = ThemeColors.LineSoft;
        canvas.StrokeSize = 1f;
        canvas.DrawLine(rect.Left + 6f, rect.Bottom - 1f, rect.Right - 6f, rect.Bottom - 1f);

        // With fewer than two points there is no step between them, and X would divide by zero.
        // With no reading there is no min or max. Both cases leave only the baseline.
        if (points == null || points.Count < 2 || points.All(p => !p.HasValue)) return;

        // Gaps drop out here, so min and max come from real readings only. The check above
        // guarantees at least one.
        var known = points.OfType<double>().ToList();
        var min = known.Min();
        var max = known.Max();

        // Points span the width inside a 6-unit inset on each side. With a width of 112 and 5
        // points, each step is (112 - 12) / 4 = 25.
        float X(int i) => rect.Left + 6f + i * (rect.Width - 12f) / (points.Count - 1);
        // A flat line (one reading, or an unchanged rating) sits on the mid-line rather than dividing by zero.
        float Y(double v) => max == min
            ? rect.Center.Y
            : rect.Top + 6f + (float)((1 - (v - min) / (max - min)) * (rect.Height - 12f));

        // Consecutive known readings get a segment; a gap breaks it, so the line never invents a reading it does not have.
        canvas.StrokeColor = ThemeColors.AccentLight;
        canvas.StrokeSize = 2f;
        canvas.StrokeLineCap = LineCap.Round;
        for (var i = 1; i < points.Count; i++)
        {
            if (points[i - 1] is not { } prev || points[i] is not { } cur) continue;
            canvas.DrawLine(X(i - 1), Y(prev), X(i), Y(cur));
        }

        // A dot only at the points that exist - none at a gap - bigger and ringed at the selected point.
        for (var i = 0; i < points.Count; i++)
        {
            if (points[i] is not { } value) continue;
            // A Selected of -1, or any value past the last point, matches no dot.
            var selected = i == Selected;
            canvas.FillColor = selected ? ThemeColors.AccentLight : ThemeColors.Surface;
            canvas.FillCircle(X(i), Y(value), selected ? 4.5f : 3f);
            // Set on every dot because the selected dot changes it for the dots after it.
            canvas.StrokeSize = selected ? 2f : 1.5f;
            canvas.StrokeColor = selected ? ThemeColors.Surface2 : ThemeColors.AccentLight;
            // The ring is drawn over the fill at the same radius.
            canvas.DrawCircle(X(i), Y(value), selected ? 4.5f : 3f);
        }
    }
}
