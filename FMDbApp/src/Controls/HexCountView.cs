/*
 * Draws a count badge as a filled hexagon with the number centred on it. Setting Count runs
 * OnCountChanged, which copies the value into the private drawable and calls Invalidate, so the
 * next Draw paints the new number. Draw fills the whole rect in badge red and writes the count in
 * bold 12-point text.
 */
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

// Displays a count as a hexagon badge filling the view. Counts below 2 draw nothing.
public sealed class HexCountView : GraphicsView
{
    public static readonly BindableProperty CountProperty = BindableProperty.Create(
        nameof(Count), typeof(int), typeof(HexCountView), default(int),
        propertyChanged: OnCountChanged);

    public int Count { get => (int)GetValue(CountProperty); set => SetValue(CountProperty, value); }

    private readonly HexDrawable _drawable = new();

    public HexCountView()
    {
        Drawable = _drawable;
        WidthRequest = 24;   // natural size
        HeightRequest = 27;
        InputTransparent = true;   // gestures pass straight through
    }

    private static void OnCountChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not HexCountView view) return;
        // Draw reads only the drawable's own copy of Count, and changing that copy does not
        // repaint by itself, so Invalidate must follow.
        view._drawable.Count = (int)newValue;
        view.Invalidate();
    }

    // A pointy-topped hexagon filling the rect, with the count centred on it.
    private sealed class HexDrawable : IDrawable
    {
        public int Count { get; set; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Zero and negative counts also fall under the below-2 rule, as does a zero-sized rect
            // before layout.
            if (Count < 2 || rect.Width <= 0 || rect.Height <= 0) return;

            float w = rect.Width, h = rect.Height;
            var path = new PathF();
            // The six vertices run clockwise from top middle. At the natural 24 by 27 size, the
            // side edges run from y 6.75 to 20.25.
            path.MoveTo(w * 0.5f, 0);
            path.LineTo(w * 1.0f, h * 0.25f);
            path.LineTo(w * 1.0f, h * 0.75f);
            path.LineTo(w * 0.5f, h);
            path.LineTo(w * 0.0f, h * 0.75f);
            path.LineTo(w * 0.0f, h * 0.25f);
            path.Close();
            canvas.FillColor = ThemeColors.BadgeRed;
            canvas.FillPath(path);
            canvas.FontColor = ThemeColors.BadgeRedText;
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
            canvas.FontSize = 12;
            // The text box is the whole view, so both alignments centre the number on the hexagon.
            canvas.DrawString(Count.ToString(), 0, 0, w, h,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }
}
