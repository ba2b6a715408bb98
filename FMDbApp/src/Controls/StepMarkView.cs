using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// A setup-wizard step marker: a hexagon emboss drawn with <see cref="IDrawable"/>, carrying the
/// step's symbol in its state colour — ○ pending, ● current, ✓ done, ✕ failed.
/// </summary>
public sealed class StepMarkView : GraphicsView
{
    public static readonly BindableProperty StateProperty = BindableProperty.Create(
        nameof(State), typeof(StepMarkState), typeof(StepMarkView), StepMarkState.Pending,
        BindingMode.TwoWay, propertyChanged: OnStateChanged);

    /// <summary>Drawn art size; the marker scales the glyph to fill a larger requested frame.</summary>
    private const float ArtWidth = 26f;

    private const float ArtHeight = 29f;

    /// <summary>The step's lifecycle state, which picks the symbol and its colour.</summary>
    public StepMarkState State
    {
        get => (StepMarkState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    private readonly MarkDrawable _drawable = new();

    public StepMarkView()
    {
        Drawable = _drawable;
        // The default request matches the art box, so the scale is 1 unless a caller asks for
        // another size.
        WidthRequest = ArtWidth;
        HeightRequest = ArtHeight;
    }

    private static void OnStateChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not StepMarkView view) return;
        // The drawable holds no reference to the view, so the new state is pushed into it before
        // Invalidate asks for a redraw.
        view._drawable.State = (StepMarkState)newValue;
        view.Invalidate();
    }

    /// <summary>Draws the marker glyph and its hexagon emboss in a 26×29 art box.</summary>
    private sealed class MarkDrawable : IDrawable
    {
        public StepMarkState State { get; set; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            // An empty or inverted rect would give a zero or negative scale. Returning here,
            // before SaveState, leaves no saved state unbalanced.
            if (rect.Width <= 0 || rect.Height <= 0) return;

            // The art is scaled evenly to fit and then centred. For example, a 52×29 rect gives
            // scale min(2, 1) = 1 and a sideways shift of (52 - 26) / 2 = 13.
            var scale = Math.Min(rect.Width / ArtWidth, rect.Height / ArtHeight);
            // Paired with RestoreState at the end, so the translate, scale and colours set here do
            // not leak into later drawing on the same canvas.
            canvas.SaveState();
            canvas.Translate((rect.Width - ArtWidth * scale) / 2,
                (rect.Height - ArtHeight * scale) / 2);
            canvas.Scale(scale, scale);

            // Pending and any unlisted state take the muted hollow-circle look.
            var (color, symbol) = State switch
            {
                StepMarkState.Done => (ThemeColors.Green, "\u2713"),
                StepMarkState.Active => (ThemeColors.Amber, "\u25cf"),
                StepMarkState.Failed => (ThemeColors.Danger, "\u2715"),
                _ => (ThemeColors.TextMoreMuted, "\u25cb"),
            };
            // The pending look has no inner fill and a fainter stroke.
            var pending = State == StepMarkState.Pending;

            // The hexagon is inset 2 units at the sides and 1.5 at top and bottom, so the 1.4-wide
            // stroke stays inside the 26×29 box.
            var hex = new PathF();
            hex.MoveTo(13f, 1.5f);
            hex.LineTo(24f, 8f);
            hex.LineTo(24f, 21f);
            hex.LineTo(13f, 27.5f);
            hex.LineTo(2f, 21f);
            hex.LineTo(2f, 8f);
            hex.Close();

            if (!pending)
            {
                canvas.FillColor = Colors.White.WithAlpha(0.03f);
                canvas.FillPath(hex);
            }
            canvas.StrokeColor = color.WithAlpha(pending ? 0.45f : 0.8f);
            canvas.StrokeSize = 1.4f;
            canvas.DrawPath(hex);

            canvas.FontColor = color;
            canvas.FontSize = 11;
            // The symbol is laid out across the whole art box and centred, which puts it in the
            // middle of the hexagon.
            canvas.DrawString(symbol, 0, 0, ArtWidth, ArtHeight,
                HorizontalAlignment.Center, VerticalAlignment.Center);

            canvas.RestoreState();
        }
    }
}
