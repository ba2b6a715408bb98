using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

// The connection meter: five bars climbing in height. Lit bars are green at
// four or more, amber with exactly one and muted otherwise; unlit bars are a
// dim red when none are lit.
public sealed class SignalBarsView : GraphicsView
{
    private readonly BarsDrawable _drawable = new();

    public SignalBarsView()
    {
        Drawable = _drawable;
        WidthRequest = 15;
        HeightRequest = 10;
    }

    public void Show(int bars)
    {
        // Clamped so the lit count never exceeds the five bars drawn: 7 shows 5, and -2 shows 0.
        _drawable.Lit = Math.Clamp(bars, 0, 5);
        Invalidate();
    }

    private sealed class BarsDrawable : IDrawable
    {
        public int Lit { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // Four 1-unit gaps separate the five bars, so at a width of 15 each bar is 2.2 wide.
            var bareWidth = (dirtyRect.Width - 4) / 5f;
            var lit = Lit >= 4 ? ThemeColors.Green : Lit == 1 ? ThemeColors.Amber : ThemeColors.TextMuted;
            for (int i = 0; i < 5; i++)
            {
                // Bar i stands (i+1)/5 of the full height, giving 2, 4, 6, 8, 10 at a height of
                // 10.
                var h = dirtyRect.Height * (i + 1) / 5f;
                var x = dirtyRect.X + i * (bareWidth + 1);
                var y = dirtyRect.Bottom - h;
                canvas.FillColor = i < Lit
                    ? lit
                    : Lit == 0 ? ThemeColors.RagLow.WithAlpha(0.45f) : ThemeColors.RingTrack;
                canvas.FillRoundedRectangle(x, y, bareWidth, h, 0.8f);
            }
        }
    }
}
