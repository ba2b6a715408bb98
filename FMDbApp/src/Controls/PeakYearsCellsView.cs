/*
 * Draws a strip of year cells on a GraphicsView and shows the title of the cell under the pointer
 * as a tooltip. Whenever any bindable property changes, all three are copied into a private
 * drawable, then the tooltip is reset and a redraw requested, so Draw reads only drawable state.
 * Pointer moves map an x coordinate back to a cell index using the same width-and-gap split Draw
 * uses, and the tooltip text changes only when that index changes.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using IxreVia.ViewModels.Squad;
namespace FMDbApp.Controls;

/// <summary>
/// The shared cells control the squad peak-years panel uses. One wide row of equal-width
/// year cells, so a number is still readable. Each cell's fill comes from ThemeColors:
/// developing = accent, peak = gold, other stages = line colour; cells without a stage are
/// left unfilled. In coverage mode a danger edge marks the cells of the stages before
/// developing.
/// </summary>
public sealed class PeakYearsCellsView : GraphicsView
{
    /// <summary>
    /// No default is given, so Cells can read as null; OnChanged swaps that for an empty array
    /// before the drawable sees it.
    /// </summary>
    public static readonly BindableProperty CellsProperty =
        BindableProperty.Create(nameof(Cells), typeof(IReadOnlyList<SquadPeakCell>), typeof(PeakYearsCellsView),
            propertyChanged: OnChanged);

    public static readonly BindableProperty IsCoverageProperty =
        BindableProperty.Create(nameof(IsCoverage), typeof(bool), typeof(PeakYearsCellsView), false,
            propertyChanged: OnChanged);

    public static readonly BindableProperty IsTargetProperty =
        BindableProperty.Create(nameof(IsTarget), typeof(bool), typeof(PeakYearsCellsView), false,
            propertyChanged: OnChanged);

    /// <summary>
    /// Holds copies of Cells, IsCoverage and IsTarget; the pointer code also reads Cells from here
    /// rather than from the bindable property.
    /// </summary>
    private readonly CellsDrawable _drawable = new();
    /// <summary>
    /// -1 means no cell is under the pointer and no tooltip is set.
    /// </summary>
    private int _tooltipCell = -1;

    public IReadOnlyList<SquadPeakCell> Cells
    {
        get => (IReadOnlyList<SquadPeakCell>)GetValue(CellsProperty);
        set => SetValue(CellsProperty, value);
    }

    public bool IsCoverage
    {
        get => (bool)GetValue(IsCoverageProperty);
        set => SetValue(IsCoverageProperty, value);
    }

    public bool IsTarget
    {
        get => (bool)GetValue(IsTargetProperty);
        set => SetValue(IsTargetProperty, value);
    }

    public PeakYearsCellsView()
    {
        Drawable = _drawable;
        // At this height the taller 13-unit coverage cells sit centred with 2.5 above and below.
        HeightRequest = 18;
        var pointer = new PointerGestureRecognizer();
        pointer.PointerMoved += (_, e) =>
        {
            var position = e.GetPosition(this);
            if (position.HasValue)
                ShowTooltipFor(CellAt(position.Value.X));
        };
        // Leaving the view clears the tooltip.
        pointer.PointerExited += (_, _) => ShowTooltipFor(-1);
        GestureRecognizers.Add(pointer);
    }

    private static void OnChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not PeakYearsCellsView view)
            return;
        view._drawable.Cells = view.Cells ?? System.Array.Empty<SquadPeakCell>();
        view._drawable.IsCoverage = view.IsCoverage;
        view._drawable.IsTarget = view.IsTarget;
        // The old index may point at a different cell, or none, in the new list, so the tooltip is
        // cleared.
        view.ShowTooltipFor(-1);
        view.Invalidate();
    }

    // Cells share the full width equally; a small gap separates neighbours.
    private int CellAt(double x)
    {
        var cells = _drawable.Cells;
        if (cells.Count == 0 || Width <= 0 || x < 0)
            return -1;
        // Example: Width 100 with 4 cells gives unit (100 - 3*2) / 4 = 23.5 and step 25.5; x 30
        // lands in cell 1 at offset 4.5, while x 50 reaches offset 24.5, past the cell and inside
        // the gap, so -1.
        var unit = (Width - CellsDrawable.Gap * (cells.Count - 1)) / cells.Count;
        // With too many cells for the width there is no positive unit, so nothing is hit.
        if (unit <= 0)
            return -1;
        var step = unit + CellsDrawable.Gap;
        int index = (int)(x / step);
        bool inGap = x - index * step > unit;
        // An x beyond the last cell gives an index at or past Count.
        return index >= cells.Count || inGap ? -1 : index;
    }

    private void ShowTooltipFor(int index)
    {
        // Skipping an unchanged index stops the tooltip from being reset on every pointer move
        // within one cell.
        if (index == _tooltipCell)
            return;
        _tooltipCell = index;
        var cells = _drawable.Cells;
        var title = index >= 0 && index < cells.Count ? cells[index].Title : null;
        // An empty or missing title clears the tooltip instead of showing blank text.
        ToolTipProperties.SetText(this, string.IsNullOrEmpty(title) ? null : title);
    }

    /// <summary>Rounded cells drawn at the host bounds.</summary>
    private sealed class CellsDrawable : IDrawable
    {
        public const float Gap = 2;

        public IReadOnlyList<SquadPeakCell> Cells { get; set; } = System.Array.Empty<SquadPeakCell>();
        public bool IsCoverage { get; set; }
        public bool IsTarget { get; set; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            if (Cells.Count == 0 || rect.Width <= 0)
                return;
            // Coverage cells are drawn taller; either height is centred vertically in the rect.
            var cellHeight = IsCoverage ? 13f : 9f;
            var top = (rect.Height - cellHeight) / 2;
            var unit = (rect.Width - Gap * (Cells.Count - 1)) / Cells.Count;
            for (int i = 0; i < Cells.Count; i++)
            {
                var stage = Cells[i].Stage;
                // Same width split as CellAt, so hit-testing lines up with what is drawn.
                var cell = new RectF(i * (unit + Gap), top, unit, cellHeight);
                if (stage != SquadAgeStage.None)
                {
                    Color fill = stage switch
                    {
                        SquadAgeStage.Development => ThemeColors.Accent,
                        SquadAgeStage.Peak => ThemeColors.Gold,
                        _ => ThemeColors.Line
                    };
                    // Target cells are filled at 60% opacity and then outlined with a dashed muted
                    // stroke.
                    canvas.FillColor = IsTarget ? fill.WithAlpha(0.6f) : fill;
                    canvas.FillRoundedRectangle(cell, 2);
                    if (IsTarget)
                    {
                        canvas.StrokeColor = ThemeColors.TextMuted;
                        canvas.StrokeSize = 1;
                        canvas.StrokeDashPattern = new float[] { 3, 2 };
                        // Inset by half the 1-unit stroke so the outline stays inside the cell.
                        canvas.DrawRoundedRectangle(cell.Inflate(-0.5f, -0.5f), 2);
                        // Clearing the dash pattern keeps the coverage edge drawn below solid.
                        canvas.StrokeDashPattern = null;
                    }
                }
                // Relies on enum order: every stage declared before Development gets the danger
                // edge, whether or not it was filled above.
                if (IsCoverage && stage < SquadAgeStage.Development)
                {
                    canvas.StrokeColor = ThemeColors.DangerLight.WithAlpha(0.55f);
                    canvas.StrokeSize = 1;
                    canvas.DrawRoundedRectangle(cell.Inflate(-0.5f, -0.5f), 2);
                }
            }
        }
    }
}
