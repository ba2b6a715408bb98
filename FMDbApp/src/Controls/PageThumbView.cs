namespace FMDbApp.Controls;

/// <summary>
/// One of the small stylised pictures on the intro screen's file overview: "what the file
/// holds", drawn as a small picture of the page it stands for instead of a word for it.
/// </summary>
public sealed class PageThumbView : GraphicsView
{
    /// <summary>
    /// The propertyChanged callback does not run for this default value, so the drawable is only
    /// updated once Kind is set.
    /// </summary>
    public static readonly BindableProperty KindProperty =
        BindableProperty.Create(nameof(Kind), typeof(PageThumbKind), typeof(PageThumbView),
            PageThumbKind.Squad,
            propertyChanged: OnKindChanged);

    // The artwork is drawn in its native 240 x 132 space and scaled uniformly - by the larger
    // of the two axis ratios - with the overflow centred, so every glyph keeps its proportions
    // whatever the control's exact measured size.
    private const float ArtWidth = 240f;
    /// <summary>
    /// BandHeight is shorter than ArtHeight, so the artwork is always scaled to cover the control
    /// and part of its height is cropped.
    /// </summary>
    private const float ArtHeight = 132f;
    private const float BandHeight = 116f;

    private readonly ThumbDrawable _drawable = new();

    public PageThumbKind Kind
    {
        get => (PageThumbKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public PageThumbView()
    {
        Drawable = _drawable;

        // Every thumb shares the same height, so a row of them reads as one band of pictures.
        HeightRequest = BandHeight;
        HorizontalOptions = LayoutOptions.Fill;
    }

    private static void OnKindChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        if (bindable is not PageThumbView thumb)
        {
            return;
        }

        // The value cannot be null because PageThumbKind is a value type.
        thumb._drawable.Kind = (PageThumbKind)newValue!;
        // Changing the drawable alone does not repaint, so the view is invalidated.
        thumb.Invalidate();
    }

    private sealed class ThumbDrawable : IDrawable
    {
        public PageThumbKind Kind { get; set; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Before the first layout the rect can be empty, and a zero scale would draw nothing
            // useful.
            if (rect.Width <= 0f || rect.Height <= 0f)
            {
                return;
            }

            // The translate and scale below are undone by RestoreState, so nothing leaks into
            // later drawing on the same canvas.
            canvas.SaveState();
            // The cover scale pushes art past the control's bounds, and this clip keeps it inside.
            canvas.ClipRectangle(0f, 0f, rect.Width, rect.Height);

            // For a 300 x 116 control the ratios are 1.25 and about 0.88, so the scale is 1.25.
            // The art becomes 300 x 165 and shifts up by 24.5, which crops the top and bottom
            // evenly.
            float scale = Math.Max(rect.Width / ArtWidth, rect.Height / ArtHeight);
            canvas.Translate((rect.Width - ArtWidth * scale) / 2f, (rect.Height - ArtHeight * scale) / 2f);
            canvas.Scale(scale, scale);

            // A kind with no case leaves the control blank.
            switch (Kind)
            {
                case PageThumbKind.Squad:
                    DrawSquad(canvas);
                    break;

                case PageThumbKind.Search:
                    DrawSearch(canvas);
                    break;

                case PageThumbKind.Stats:
                    DrawStats(canvas);
                    break;

                case PageThumbKind.Intake:
                    DrawIntake(canvas);
                    break;

                case PageThumbKind.Comps:
                    DrawComps(canvas);
                    break;

                case PageThumbKind.Titans:
                    DrawTitans(canvas);
                    break;

                case PageThumbKind.Staff:
                    DrawStaff(canvas);
                    break;
            }

            canvas.RestoreState();
        }

        // A green turf with a lined pitch, a halfway line, a centre circle, and a small
        // rounded card for each position.
        private static void DrawSquad(ICanvas canvas)
        {
            Background(canvas, ThumbTurf);

            canvas.StrokeColor = ThemeColors.PitchLine;
            canvas.StrokeSize = 1;
            // The pitch spans x 8 to 232 and y 8 to 124, which leaves an 8-unit margin inside the
            // 240 x 132 art.
            canvas.DrawRectangle(8f, 8f, 224f, BandHeight);
            canvas.DrawLine(120f, 8f, 120f, BandHeight + 8f);
            // Circle of radius 18 centred on the halfway line at (120, 66).
            canvas.DrawEllipse(102f, 8f + BandHeight / 2f - 18f, 36f, 36f);

            // These are x, y centre pairs, one per position card, so the count must stay even.
            ReadOnlySpan<float> tokens =
            [
                34f, 30f, 34f, 66f, 34f, 102f,
                92f, 48f, 92f, 84f,
                150f, 30f, 150f, 66f, 150f, 102f,
                200f, 66f,
            ];

            for (int i = 0; i < tokens.Length; i += 2)
            {
                // Each 44 x 22 card is centred on its pair.
                Card(canvas, tokens[i] - 22f, tokens[i + 1] - 11f, 44f, 22f, 3f, fill: ThemeColors.Surface);
            }
        }

        // Three cards side by side, each holding three rows of a small circle plus two bars;
        // one row of the middle card is lit.
        private static void DrawStaff(ICanvas canvas)
        {
            Background(canvas, ThemeColors.Surface);

            for (int c = 0; c < 3; c++)
            {
                // The cards start at x 10, 86 and 162. Each is 68 wide with an 8 gap, so the last
                // one ends at 230.
                int x = 10 + c * 76;
                Card(canvas, x, 10f, 68f, 112f, 5f, fill: ThemeColors.Surface2);

                for (int s = 0; s < 3; s++)
                {
                    // The rows start at y 22, 54 and 86 within the 10 to 122 card.
                    int y = 22 + s * 32;
                    bool lit = c == 1 && s == 2;

                    canvas.FillColor = lit ? ThemeColors.AccentLight : ThemeColors.Surface3;
                    canvas.FillCircle(x + 14, y + 6, 6f);

                    Bar(canvas, x + 25, y + 1, 34f, 4f, 2f, lit ? RowLit : ThemeColors.Surface3);
                    Bar(canvas, x + 25, y + 8, 22f, 4f, 2f, ThemeColors.Surface3);
                }
            }
        }

        // One wide name box across the top, with plain result rows under it and the second
        // row lit.
        private static void DrawSearch(ICanvas canvas)
        {
            Background(canvas, ThemeColors.Surface);
            Card(canvas, 10f, 10f, 220f, 26f, 4f, fill: ThemeColors.Surface2);

            for (int i = 0; i < 6; i++)
            {
                var fill = i == 1 ? RowLit : ThemeColors.Surface2;
                // The six rows start at y 44 to 114, so the last one ends at 124.
                Bar(canvas, 10f, 44f + i * 14f, 220f, 10f, 2f, fill);
            }
        }

        // A header strip of a name pill and five column pills over a hairline, then rows of a
        // name bar and five value pills, with one row lit.
        private static void DrawStats(ICanvas canvas)
        {
            Background(canvas, ThemeColors.Surface);

            var pill = ThemeColors.Surface3;

            // Header strip: a name pill followed by five equal-size column pills.
            Bar(canvas, 10f, 12f, 48f, 7f, 2f, pill);
            for (int i = 0; i < 5; i++)
            {
                // Columns start at 63, 97, 131, 165 and 199, so the last ends at 230, flush with
                // the name box above.
                Bar(canvas, 63f + i * 34f, 12f, 31f, 7f, 2f, pill);
            }

            canvas.StrokeColor = Hairline;
            canvas.StrokeSize = 1f;
            canvas.DrawLine(10f, 25f, 230f, 25f);

            for (int i = 0; i < 8; i++)
            {
                float y = 32f + i * 12f;
                var silver = i == 2 ? RowLit : ThemeColors.Surface2;

                // Name bar of varying length, then the five value pills.
                Bar(canvas, 10f, y, 48f - (i % 3) * 8f, 8f, 2f, silver);
                for (int c = 0; c < 5; c++)
                {
                    Bar(canvas, 63f + c * 34f, y, 31f, 8f, 2f, silver);
                }
            }
        }

        // One wide segmented control across the top with its middle segment selected, then
        // rows of a marker and two bars.
        private static void DrawIntake(ICanvas canvas)
        {
            Background(canvas, ThemeColors.Surface);

            Card(canvas, 10f, 10f, 220f, 22f, 4f, fill: ThemeColors.Surface2);
            // Drawn after the full-width control so the selected segment and its accent edge sit
            // on top.
            Card(canvas, 86f, 10f, 72f, 22f, 4f, fill: RowLit, stroke: ThemeColors.AccentEdge);

            for (int i = 0; i < 5; i++)
            {
                float y = 42f + i * 17f;
                var silver = ThemeColors.Surface2;

                Bar(canvas, 10f, y, 14f, 10f, 2f, ThemeColors.Surface3);
                // Widths shrink from 90 to 66 so the rows don't look identical.
                Bar(canvas, 30f, y, 90f - i * 6f, 10f, 2f, silver);
                Bar(canvas, 150f, y, 80f, 10f, 2f, silver);
            }
        }

        // Two rows of three hexagonal plates, each with a trophy block; the winners' plates
        // are gold.
        private static void DrawComps(ICanvas canvas)
        {
            Background(canvas, ThemeColors.Surface);

            // These are triples of centre x, centre y and a winner flag, where any value above
            // zero counts as a winner.
            ReadOnlySpan<float> items =
            [
                40f, 44f, 1f,
                100f, 44f, 0f,
                160f, 44f, 0f,
                40f, 96f, 0f,
                100f, 96f, 1f,
                160f, 96f, 0f,
            ];

            for (int i = 0; i < items.Length; i += 3)
            {
                float x = items[i + 0];
                float y = items[i + 1];
                bool winner = items[i + 2] > 0;

                // Pointy-topped hexagon, 48 tall and 42 wide, centred on (x, y).
                var hex = Poly([
                    x,      y - 24f,
                    x + 21f, y - 12f,
                    x + 21f, y + 12f,
                    x,      y + 24f,
                    x - 21f, y + 12f,
                    x - 21f, y - 12f,
                ]);

                canvas.FillColor = winner ? ThemeColors.TrophyGoldPlate : ThemeColors.TrophySlatePlate;
                canvas.FillPath(hex);

                canvas.StrokeColor = winner ? ThemeColors.TrophyGoldEdge : Hairline;
                canvas.StrokeSize = 1f;
                canvas.DrawPath(hex);

                // The 16 x 16 trophy block sits 2 units above the plate's centre.
                Bar(canvas, x - 8f, y - 10f, 16f, 16f, 2f, winner ? ThemeColors.Gold : ThemeColors.TrophyGrey);
            }
        }

        // A player card on the left with a gold star between laurel curves and name lines,
        // a header over rows of checkbox, circle and two bars, and a button at the bottom right.
        private static void DrawTitans(ICanvas canvas)
        {
            Background(canvas, ThemeColors.Surface);

            // Left player card.
            Card(canvas, 10f, 12f, 76f, 108f, 4f, fill: ThemeColors.Surface2);

            // Gold curves either side of the star.
            canvas.StrokeColor = ThemeColors.Gold.WithAlpha(0.45f);
            canvas.StrokeSize = 1.5f;
            canvas.StrokeLineCap = LineCap.Round;

            var leftChevron = new PathF();
            leftChevron.MoveTo(22f, 84f);
            leftChevron.QuadTo(14f, 70f, 22f, 54f);
            canvas.DrawPath(leftChevron);

            var rightChevron = new PathF();
            rightChevron.MoveTo(74f, 84f);
            rightChevron.QuadTo(82f, 70f, 74f, 54f);
            canvas.DrawPath(rightChevron);

            canvas.FillColor = ThemeColors.Gold;
            // Ten-point star centred on x 48, the middle of the 10 to 86 card.
            canvas.FillPath(Poly([
                48f, 42f,
                54.2f, 54.6f,
                68.1f, 56.6f,
                58.1f, 66.4f,
                60.5f, 80.2f,
                48f, 73.7f,
                35.5f, 80.2f,
                37.9f, 66.4f,
                27.9f, 56.6f,
                41.8f, 54.6f,
            ]));

            Bar(canvas, 30f, 96f, 36f, 6f, 3f, ThemeColors.Surface3);
            Bar(canvas, 36f, 106f, 24f, 4f, 2f, ThemeColors.Surface3);

            // Header over the right-hand column.
            Bar(canvas, 92f, 10f, 138f, 8f, 2f, ThemeColors.Surface3);

            // Five rows, each a checkbox + circle + two bars.
            for (int i = 0; i < 5; i++)
            {
                // Rows 0 and 2 are ticked, and their bars take the lit colour.
                bool ticked = i == 0 || i == 2;
                // Rows start at y 22 to 90, so the last one ends at 100, clear of the button at
                // 108.
                int y = 22 + i * 17;

                if (ticked)
                {
                    Bar(canvas, 96f, y, 10f, 10f, 2f, ThemeColors.Accent);

                    // A checkmark inside the ticked box.
                    canvas.StrokeColor = ThemeColors.TextPrimary;
                    canvas.StrokeSize = 1.4f;
                    var mark = new PathF();
                    mark.MoveTo(98f, y + 5f);
                    mark.LineTo(100.5f, y + 7.5f);
                    mark.LineTo(105f, y + 2.5f);
                    canvas.DrawPath(mark);
                }
                else
                {
                    canvas.StrokeColor = ThemeColors.TrophyGrey;
                    canvas.StrokeSize = 1f;
                    canvas.DrawRoundedRectangle(96f, y, 10f, 10f, 2f);
                }

                canvas.FillColor = ticked ? ThemeColors.Surface3 : Hairline;
                canvas.FillCircle(118f, y + 5f, 4.5f);

                var barFill = ticked ? RowLit : ThemeColors.Surface2;
                Bar(canvas, 128f, y, 60f - i * 5f, 10f, 2f, barFill);
                Bar(canvas, 196f, y, 34f, 10f, 2f, barFill);
            }

            // The button at the bottom right.
            Bar(canvas, 176f, 108f, 54f, 14f, 3f, ThemeColors.Accent);
            Bar(canvas, 186f, 113f, 34f, 4f, 2f, ThemeColors.TextPrimary.WithAlpha(0.75f));
        }

        // ------------------------------------------------------------------
        // Drawing primitives - all in the 240 x 132 artwork space.
        // ------------------------------------------------------------------

        private static readonly Color Hairline = Color.FromArgb("#26324B");
        private static readonly Color RowLit = Color.FromArgb("#1B2540");
        private static readonly Color ThumbTurf = Color.FromArgb("#0E1D18");

        private static void Background(ICanvas canvas, Color colour)
        {
            canvas.FillColor = colour;
            canvas.FillRectangle(0f, 0f, ArtWidth, ArtHeight);
        }

        private static void Card(ICanvas canvas, float x, float y, float w, float h, float radius, Color fill, Color? stroke = null)
        {
            // Fill first and outline second, so the outline stays visible over the fill.
            canvas.FillColor = fill;
            canvas.FillRoundedRectangle(x, y, w, h, radius);
            // Without a stroke colour, cards take the hairline outline.
            canvas.StrokeColor = stroke ?? Hairline;
            canvas.StrokeSize = 1;
            canvas.DrawRoundedRectangle(x, y, w, h, radius);
        }

        private static void Bar(ICanvas canvas, float x, float y, float w, float h, float radius, Color fill)
        {
            canvas.FillColor = fill;
            canvas.FillRoundedRectangle(x, y, w, h, radius);
        }

        /// <summary>
        /// Takes flat x, y pairs; the count must be even and at least two, or indexing runs past
        /// the end. The path is closed back to the first point.
        /// </summary>
        private static PathF Poly(params float[] points)
        {
            var path = new PathF();

            path.MoveTo(points[0], points[1]);

            for (int i = 2; i < points.Length; i += 2)
            {
                path.LineTo(points[i], points[i + 1]);
            }

            path.Close();
            return path;
        }
    }
}
