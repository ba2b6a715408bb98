/*
 * Draws a position history as a line in a GraphicsView. Setting History or Teams calls Redraw.
 * Redraw copies the values into the private LineDrawable, turning a null history into an empty one
 * and raising Teams to at least 2, then invalidates the view. Draw maps each entry's index to x
 * and its position to y.
 */
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// A player's position history as one full-width line (GraphicsView), drawn in the
/// order given, oldest (left) to newest (right). Position 1 sits at the top, the last
/// of Teams at the bottom; a faint dashed guide marks the top.
/// </summary>
public sealed class PositionHistoryView : GraphicsView
{
    public static readonly BindableProperty HistoryProperty = BindableProperty.Create(
        nameof(History), typeof(IReadOnlyList<int>), typeof(PositionHistoryView), null,
        propertyChanged: (b, _, _) => ((PositionHistoryView)b).Redraw());

    public static readonly BindableProperty TeamsProperty = BindableProperty.Create(
        nameof(Teams), typeof(int), typeof(PositionHistoryView), 20,
        propertyChanged: (b, _, _) => ((PositionHistoryView)b).Redraw());

    public IReadOnlyList<int>? History
    {
        get => (IReadOnlyList<int>?)GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    public int Teams
    {
        get => (int)GetValue(TeamsProperty);
        set => SetValue(TeamsProperty, value);
    }

    private readonly LineDrawable _drawable = new();

    public PositionHistoryView()
    {
        Drawable = _drawable;
        HeightRequest = 48;
    }

    private void Redraw()
    {
        _drawable.History = History ?? Array.Empty<int>();
        // Draw divides by Teams - 1, so a value of 1 or less would divide by zero or invert the
        // scale.
        _drawable.Teams = Math.Max(2, Teams);
        Invalidate();
    }

    private sealed class LineDrawable : IDrawable
    {
        public IReadOnlyList<int> History { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Used until the first property change calls Redraw; with the empty default, Draw draws
        /// nothing.
        /// </summary>
        public int Teams { get; set; } = 20;

        public void Draw(ICanvas canvas, RectF rect)
        {
            if (History.Count == 0)
                return;

            // The 5-unit inset on each side keeps the 2.2 stroke and the 3.5 marker from clipping
            // at the edges.
            var width = rect.Width - 2 * PlotPad;
            var height = rect.Height - 2 * PlotPad;

            // For 4 entries over width 100, index 1 sits at x=33.3; a single entry sits at the
            // right edge. With Teams 20 and height 38, position 11 maps to 38*10/19 = 20 below the
            // top; values outside 1..Teams fall outside the padded area.
            PointF At(int i) => new(
                rect.X + PlotPad + (History.Count == 1 ? width : width * i / (History.Count - 1)),
                rect.Y + PlotPad + height * (History[i] - 1) / (Teams - 1));

            // Faint dashed guide along the top position.
            canvas.StrokeColor = ThemeColors.Green.WithAlpha(0.3f);
            canvas.StrokeSize = 1f;
            canvas.StrokeDashPattern = new[] { 3f, 4f };
            canvas.DrawLine(rect.X + PlotPad, rect.Y + PlotPad, rect.Right - PlotPad, rect.Y + PlotPad);
            // Clearing the dash pattern makes the history line draw solid.
            canvas.StrokeDashPattern = null;

            canvas.StrokeColor = ThemeColors.AccentLight;
            canvas.StrokeSize = 2.2f;
            canvas.StrokeLineJoin = LineJoin.Round;

            var path = new PathF();
            // With a single entry the path is only a MoveTo, so only the marker shows.
            path.MoveTo(At(0));
            for (var i = 1; i < History.Count; i++)
                path.LineTo(At(i));
            canvas.DrawPath(path);

            // Filled marker on the newest point.
            var last = At(History.Count - 1);
            canvas.FillColor = ThemeColors.AccentLight;
            canvas.FillCircle(last.X, last.Y, 3.5f);
        }

        /// <summary>
        /// Applies on every side of the plot area.
        /// </summary>
        private const float PlotPad = 5f;
    }
}
