/*
 * Shows a trophy badge whose look is driven by the bindable Wins value. When Wins changes, the
 * callback copies it into the nested drawable, sets the view's opacity to full when there is at
 * least one win, and requests a repaint. The drawable paints in a fixed 120x132 design space
 * scaled uniformly into the view. It chooses gold or grey colours at draw time and adds a count
 * tag only for two or more wins.
 */
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// Trophy badge drawn as a resolution-independent graphics view: gold trophy when
/// won, grey otherwise, plus a red win-count tag when there are several wins.
/// </summary>
public sealed class TrophyIconView : GraphicsView
{
    /// <summary>
    /// Design-space size that the nested drawable scales from.
    /// </summary>
    const float ArtWidth = 120f;
    const float ArtHeight = 132f;

    const double TileWidth = 96;

    /// <summary>
    /// Also the starting opacity, because Wins starts at 0.
    /// </summary>
    const double UnwonOpacity = 0.55;

    /// <summary>
    /// Defaults to 0. The changed callback runs only when the value actually changes, so the
    /// constructor sets the opacity for that initial state itself.
    /// </summary>
    public static readonly BindableProperty WinsProperty = BindableProperty.Create(nameof(Wins), typeof(int), typeof(TrophyIconView),
        0, BindingMode.OneWay, propertyChanged: OnWinsChanged);

    public int Wins
    {
        get => (int)GetValue(WinsProperty);
        set => SetValue(WinsProperty, value);
    }

    /// <summary>
    /// Holds its own copy of Wins, because the drawable is not bindable.
    /// </summary>
    readonly TrophyDrawable _drawable = new();

    public TrophyIconView()
    {
        Drawable = _drawable;
        WidthRequest = TileWidth;
        // Keeps the design aspect ratio: 96 * 132 / 120 = 105.6.
        HeightRequest = 105.6;
        Opacity = UnwonOpacity;
    }

    static void OnWinsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not TrophyIconView view) return;
        var wins = (int)newValue;
        view._drawable.Wins = wins;
        // Any positive count shows at full opacity; zero or a negative value returns to 0.55.
        view.Opacity = wins > 0 ? 1 : UnwonOpacity;
        // Required because the drawable does not repaint by itself when its Wins changes.
        view.Invalidate();
    }

    sealed class TrophyDrawable : IDrawable
    {
        public int Wins { get; set; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;

            // Uniform scale about the view's centre - the badge's design space is
            // 120x132 whatever size the view is laid out at.
            var scale = Math.Min(rect.Width / ArtWidth, rect.Height / ArtHeight);
            canvas.SaveState();
            // The offset uses only the rectangle's size, centring the art relative to the canvas
            // origin.
            canvas.Translate((rect.Width - ArtWidth * scale) / 2f, (rect.Height - ArtHeight * scale) / 2f);
            canvas.Scale(scale, scale);

            var won = Wins > 0;
            // Gold when won, grey otherwise.
            var trophy = won ? ThemeColors.Gold : ThemeColors.TrophyGrey;

            // Hexagonal plinth.
            var plinth = Hex(60, 3, 114, 34, 114, 98, 60, 129, 6, 98, 6, 34);
            // The plinth takes its own plate and edge colours, separate from the trophy colour
            // used for the bowl and handles.
            canvas.FillColor = won ? ThemeColors.TrophyGoldPlate : ThemeColors.TrophySlatePlate;
            canvas.FillPath(plinth);
            canvas.StrokeColor = won ? ThemeColors.TrophyGoldEdge : ThemeColors.Line;
            canvas.StrokeSize = 2;
            canvas.DrawPath(plinth);

            // Bowl with its stem and base.
            canvas.FillColor = trophy;
            // Flat rim at y 34. The sides run down to y 54, then two curves meet at the bottom
            // centre (60, 74).
            var bowl = new PathF();
            bowl.MoveTo(43, 34);
            bowl.LineTo(77, 34);
            bowl.LineTo(77, 54);
            bowl.CurveTo(77, 66, 69, 74, 60, 74);
            bowl.CurveTo(51, 74, 43, 66, 43, 54);
            bowl.Close();
            canvas.FillPath(bowl);
            // Stem spans x 55..65, centred on x 60, from y 74 to 87. The base below spans x 42..78
            // from y 87 to 95.
            canvas.FillRectangle(55, 74, 10, 13);
            canvas.FillRoundedRectangle(42, 87, 36, 8, 2);

            // Handles, open toward their outer edge.
            canvas.StrokeColor = trophy;
            canvas.StrokeSize = 5;
            // The handles are open curves, so they are stroked at width 5 rather than filled.
            var leftHandle = new PathF();
            leftHandle.MoveTo(43, 39);
            leftHandle.CurveTo(31, 39, 30, 55, 41, 59);
            canvas.DrawPath(leftHandle);
            var rightHandle = new PathF();
            rightHandle.MoveTo(77, 39);
            rightHandle.CurveTo(89, 39, 90, 55, 79, 59);
            canvas.DrawPath(rightHandle);

            if (Wins > 1)
            {
                // Win-count tag at the upper right, only when there are several wins.
                canvas.FillColor = ThemeColors.BadgeRed;
                // Tag polygon centred on (96, 28), spanning x 82..110 and y 12..44.
                canvas.FillPath(Hex(96, 12, 110, 20, 110, 36, 96, 44, 82, 36, 82, 20));
                canvas.FontColor = ThemeColors.BadgeRedText;
                canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
                canvas.FontSize = 17;
                // The text box (82, 12, 28, 32) matches the tag's bounds, so the count is centred
                // in it. Multi-digit counts share the same 28-wide box.
                canvas.DrawString(Wins.ToString(), 82, 12, 28, 32, HorizontalAlignment.Center, VerticalAlignment.Center);
            }

            canvas.RestoreState();
        }

        /// <summary>
        /// Builds a closed polygon from flat x,y pairs: the first pair is the start and each later
        /// pair adds a line. An odd count indexes past the end of the array and throws.
        /// </summary>
        static PathF Hex(params float[] points)
        {
            var path = new PathF();
            path.MoveTo(points[0], points[1]);
            for (var i = 2; i < points.Length; i += 2) path.LineTo(points[i], points[i + 1]);
            path.Close();
            return path;
        }
    }
}
