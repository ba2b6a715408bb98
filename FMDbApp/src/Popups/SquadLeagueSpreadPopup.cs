/*
 * Builds a popup that charts, for one position across a league, each club's best scored player on
 * a shared horizontal scale, with lowest, median and top tiles and a detail line beside the chart.
 * The constructor assembles the title, the tiles, the detail label and a GraphicsView that draws
 * through the nested SpreadChart. A pointer recognizer turns the pointer's y into a strip index
 * with RowAt, stores it in the chart's Hovered, invalidates the view so Draw repaints the
 * highlight, and swaps the detail text between that club's line and the default line about your
 * own club. Hovered is the only mutable state the handlers and the chart share.
 */
using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using DrawingRect = Microsoft.Maui.Graphics.RectF;
using Canvas = Microsoft.Maui.Graphics.ICanvas;
using Colors = Microsoft.Maui.Graphics.Colors;
using MauiThickness = Microsoft.Maui.Thickness;

namespace FMDbApp.Popups;

/// <summary>
/// The whole of the opening's league, drawn as one chart: a strip per registered
/// club, its scored player along a shared scale, your own clubs in the accent.
/// The median is a reference line; the lowest scored player in the league, the
/// median and the best one are quoted next to the chart, where a squeezed axis
/// cannot swallow them.
/// </summary>
public sealed class SquadLeagueSpreadPopup : Popup
{
    /// <summary>
    /// Starts with the default line about your club; the pointer handlers replace its text on hover
    /// and restore it on exit.
    /// </summary>
    readonly Label _detail;

    public SquadLeagueSpreadPopup(SquadLeagueSpread spread)
    {
        CanBeDismissedByTappingOutsideOfPopup = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        var eyebrow = (Style)Application.Current!.Resources["EyebrowLabelStyle"];
        var title = new VerticalStackLayout { Spacing = 3, Children =
        {
            new Label { Text = spread.Figures.ShowsAbility ? "LEAGUE EFFECTIVE CA" : "LEAGUE STARS", Style = eyebrow },
            new Label { Text = $"{spread.Position.DisplayName} · {spread.LeagueName}",
                FontFamily = "InterSemiBold", FontSize = 17, TextColor = ThemeColors.TextHeading,
                LineBreakMode = LineBreakMode.TailTruncation },
            new Label { Text = $"Each club's best player at the position today, familiarity included: " +
                $"{spread.Clubs.Count} clubs.", FontSize = 11.5, TextColor = ThemeColors.TextMuted,
                LineBreakMode = LineBreakMode.WordWrap },
        } };

        var figures = new Grid
        {
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) },
            RowSpacing = 8,
        };
        // Grid.Add takes column then row, so TOP lands in row 0, MEDIAN in row 1 and LOWEST in row
        // 2, and the best figure reads first.
        figures.Add(Tile("LOWEST", spread.Figure(spread.Bottom.EffectiveCa),
            $"{spread.Bottom.PlayerName}, {spread.Bottom.ClubName}", ThemeColors.TextPrimary), 0, 2);
        figures.Add(Tile("MEDIAN", spread.Figure(spread.Median), $"of {spread.Clubs.Count} clubs", ThemeColors.TextPrimary), 0, 1);
        figures.Add(Tile("TOP", spread.Figure(spread.Top.EffectiveCa),
            $"{spread.Top.PlayerName}, {spread.Top.ClubName}", ThemeColors.Gold), 0, 0);

        // Hovering a club strip shows its line here; otherwise your own club's line.
        var ours = spread.Ours is { } o && spread.OurRank is { } rank
            ? $"Your best here: {o.PlayerName}, {spread.Figure(o.EffectiveCa)} - {Ordinal(rank)} of {spread.Clubs.Count}."
            : "Nobody at your club is scored at this position.";
        // The target line is appended only when both a target and its rank exist, so it can never
        // show without a rank.
        if (spread.Target is { } tgt && spread.TargetRank is { } tr)
            ours += $"\nWith your transfer targets: {tgt.PlayerName}, {spread.Figure(tgt.EffectiveCa)} - {Ordinal(tr)} of {spread.Clubs.Count}.";
        _detail = new Label { Text = ours, FontSize = 12, TextColor = ThemeColors.TextPrimary, LineBreakMode = LineBreakMode.WordWrap };

        var chart = new SpreadChart(spread);
        var graphics = new GraphicsView { Drawable = chart, HeightRequest = chart.Height,
            HorizontalOptions = LayoutOptions.Fill };
        var pointer = new PointerGestureRecognizer();
        pointer.PointerMoved += (_, e) =>
        {
            var position = e.GetPosition(graphics);
            // A null position counts as off-chart and yields -1, the same value as the axis band
            // below the strips.
            var row = position is { } p ? chart.RowAt((float)p.Y) : -1;
            // Skipping an unchanged row avoids a redraw and a text swap on every small move inside
            // the same strip.
            if (row == chart.Hovered)
                return;
            chart.Hovered = row;
            graphics.Invalidate();
            // An off-strip position, such as the axis band, falls back to the default line rather
            // than leaving the last club's text.
            _detail.Text = row >= 0 ? Line(spread, row) : ours;
        };
        // Leaving the view clears the highlight, because PointerMoved will not fire again to do
        // it.
        pointer.PointerExited += (_, _) =>
        {
            chart.Hovered = -1;
            graphics.Invalidate();
            _detail.Text = ours;
        };
        graphics.GestureRecognizers.Add(pointer);

        var close = new Button { Text = "Close", Style = (Style)Application.Current!.Resources["SecondaryToggleButtonStyle"],
            MinimumHeightRequest = 34, HorizontalOptions = LayoutOptions.End };
        close.Clicked += async (_, _) => await CloseAsync();

        var body = new Grid
        {
            ColumnDefinitions = { new(230), new(GridLength.Star) },
            ColumnSpacing = 18,
        };
        body.Add(new VerticalStackLayout { Spacing = 12, Children = { figures, _detail } }, 0, 0);
        // Capped at 480 so long leagues scroll: with 17-unit rows and a 20-unit axis, 28 clubs
        // need 496 and start to scroll. GetPosition is taken relative to the graphics view, so
        // RowAt still gets chart coordinates after scrolling.
        body.Add(new ScrollView { MaximumHeightRequest = 480, Content = graphics }, 1, 0);

        Content = new Border
        {
            WidthRequest = 780,
            Padding = new MauiThickness(20, 18),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = ThemeColors.Line,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.PanelBackground,
            Content = new VerticalStackLayout { Spacing = 14, Children = { title, body, close } },
        };
    }

    /// <summary>
    /// Builds the hover text for one strip. The rank counts clubs with a strictly higher score and
    /// adds one, so ties share a rank: scores 150, 140, 140, 130 give 1st, 2nd, 2nd and 4th.
    /// </summary>
    static string Line(SquadLeagueSpread spread, int index)
    {
        var club = spread.Clubs[index];
        var rank = spread.Clubs.Count(c => c.EffectiveCa > club.EffectiveCa) + 1;
        var line = $"{Ordinal(rank)}  {club.ClubName}: {club.PlayerName}, {spread.Figure(club.EffectiveCa)}";
        // The target comparison is added only on your own club's strip, matching the dashed target
        // marker that Draw places on that row.
        if (club.IsOurs && spread.Target is { } tgt && spread.TargetRank is { } tr)
            line += $"\nWith your transfer targets: {tgt.PlayerName}, {spread.Figure(tgt.EffectiveCa)} - {Ordinal(tr)}";
        return line;
    }

    /// <summary>1 -> "1st", 2 -> "2nd", 11 -> "11th", 21 -> "21st"</summary>
    static string Ordinal(int n) => (n % 100) switch
    {
        11 or 12 or 13 => $"{n}th",
        _ => (n % 10) switch { 1 => $"{n}st", 2 => $"{n}nd", 3 => $"{n}rd", _ => $"{n}th" },
    };

    /// <summary>
    /// Builds one figure tile: a small caption, the value in large type in the given color, and a
    /// single-line note that truncates.
    /// </summary>
    static Border Tile(string caption, string value, string note, Microsoft.Maui.Graphics.Color valueColor) => new()
    {
        Padding = new MauiThickness(11, 9),
        StrokeShape = new RoundRectangle { CornerRadius = 9 }, Stroke = ThemeColors.LineSoft,
        BackgroundColor = ThemeColors.Surface2,
        Content = new VerticalStackLayout { Spacing = 2, Children =
        {
            new Label { Text = caption, FontSize = 8.5, FontFamily = "Mono", CharacterSpacing = 1, TextColor = ThemeColors.LabelBlue },
            new Label { Text = value, FontSize = 22, FontFamily = "InterSemiBold", TextColor = valueColor },
            new Label { Text = note, FontSize = 10.5, TextColor = ThemeColors.TextMuted, LineBreakMode = LineBreakMode.TailTruncation },
        } },
    };

    /// <summary>One strip per club along a shared scale, the axis drawn across them.</summary>
    sealed class SpreadChart(SquadLeagueSpread spread) : IDrawable
    {
        /// <summary>
        /// -1 means no strip is highlighted; the popup's pointer handlers write this and Draw reads
        /// it.
        /// </summary>
        public int Hovered { get; set; } = -1;

        /// <summary>
        /// One row per club plus the axis band; 20 clubs give 20 × 17 + 20 = 360.
        /// </summary>
        public double Height => spread.Clubs.Count * RowHeight + AxisHeight;

        /// <summary>The club strip under a y, -1 when the pointer is off a strip.</summary>
        public int RowAt(float y)
        {
            // Integer truncation maps y = 40 to row 2. Truncation also maps small negative y to 0,
            // which is why y >= 0 is checked; y in the axis band gives a row past the last club
            // and so returns -1.
            var row = (int)(y / RowHeight);
            return y >= 0 && row < spread.Clubs.Count ? row : -1;
        }

        /// <summary>
        /// NameWidth reserves the left column for club names, and RightPad keeps the highest tick
        /// label inside the rect.
        /// </summary>
        const float RowHeight = 17, AxisHeight = 20, NameWidth = 118, RightPad = 14;
        /// <summary>
        /// The scale runs from 4 below the lowest score, floored to a multiple of 10, up to 4 above
        /// the higher of top and target, ceiled to a multiple of 10; bottom 103 and top 147 give 90
        /// to 160. The target is included so its marker stays on the scale.
        /// </summary>
        readonly int _low = (int)Math.Floor((spread.Bottom.EffectiveCa - 4) / 10.0) * 10;
        readonly int _high = (int)Math.Ceiling((Math.Max(spread.Top.EffectiveCa, spread.Target?.EffectiveCa ?? 0) + 4) / 10.0) * 10;

        public void Draw(Canvas canvas, DrawingRect rect)
        {
            var left = rect.Left + NameWidth;
            // Clamped to 1 so a very narrow view never gets a zero or negative plotting width.
            var width = Math.Max(1, rect.Width - NameWidth - RightPad);
            // Maps a score linearly into the plotting width; with the scale 90 to 160 and a width
            // of 500, a score of 125 lands at left + 250. The span is held to at least 1 so equal
            // bounds cannot divide by zero.
            float X(double ca) => left + (float)((ca - _low) / Math.Max(1, _high - _low)) * width;
            var axisY = spread.Clubs.Count * RowHeight;

            canvas.FontSize = 9;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            // Both bounds are multiples of 10, so the last tick falls exactly on _high.
            for (var tick = _low; tick <= _high; tick += 10)
            {
                var x = X(tick);
                canvas.StrokeColor = ThemeColors.LineSoft;
                canvas.StrokeSize = 1;
                canvas.StrokeDashPattern = null;
                canvas.DrawLine(x, 0, x, axisY);
                // Tick numbers are drawn only when the figures show ability; otherwise only the
                // gridlines appear.
                if (spread.Figures.ShowsAbility)
                {
                    canvas.FontColor = ThemeColors.TextMoreMuted;
                    // The label box is 30 wide and centered on the tick, placed just under the
                    // axis.
                    canvas.DrawString(tick.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        x - 15, axisY + 3, 30, RightPad, HorizontalAlignment.Center, VerticalAlignment.Top,
                        TextFlow.ClipBounds, 0);
                }
            }

            // The median of the clubs' best-of-position, as a dashed reference line.
            var mx = X(spread.Median);
            canvas.StrokeColor = ThemeColors.AccentEdge;
            canvas.StrokeSize = 1.2f;
            // The canvas keeps the dash pattern it was last given, so it is cleared right after
            // the median line to keep the later strokes solid.
            canvas.StrokeDashPattern = [3, 3];
            canvas.DrawLine(mx, 0, mx, axisY);
            canvas.StrokeDashPattern = null;

            for (var i = 0; i < spread.Clubs.Count; i++)
            {
                var club = spread.Clubs[i];
                var y = i * RowHeight;
                var mid = y + RowHeight / 2f;
                var hovered = i == Hovered;

                // The hover band spans the full rect width, including the name column.
                if (hovered)
                {
                    canvas.FillColor = ThemeColors.RowHover;
                    canvas.FillRectangle(new Microsoft.Maui.Graphics.RectF(rect.Left, y, rect.Width, RowHeight));
                }

                // Precedence matters: your own club keeps the accent even when it is the first
                // strip or hovered, and the first strip stays gold when hovered.
                var strip = club.IsOurs ? ThemeColors.AccentLight
                    : i == 0 ? ThemeColors.Gold
                    : hovered ? ThemeColors.TextPrimary
                    : ThemeColors.TextMuted;
                canvas.FontSize = 10;
                canvas.FontColor = club.IsOurs || hovered ? ThemeColors.TextPrimary : ThemeColors.TextMuted;
                // Names are clipped to 110 so they stay clear of the 118-wide name column's edge.
                canvas.DrawString(club.ClubName, rect.Left, y, 110, RowHeight,
                    HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);

                var ex = X(club.EffectiveCa);
                canvas.StrokeColor = strip.WithAlpha(0.35f);
                canvas.StrokeSize = 1.5f;
                // The faint line runs from the league's lowest score to this club's dot, so its
                // length shows the gap above the bottom.
                canvas.DrawLine(X(spread.Bottom.EffectiveCa), mid, ex, mid);
                canvas.FillColor = strip;
                // Hovered strips and your own club get a larger dot.
                var r = hovered || club.IsOurs ? 4.5f : 3.5f;
                canvas.FillCircle(ex, mid, r);

                if (club.IsOurs && spread.Target is { } tgt)
                {
                    // The target sits where the transfer would leave the choice.
                    var tx = X(tgt.EffectiveCa);
                    canvas.StrokeColor = ThemeColors.RagGood;
                    canvas.StrokeSize = 1.5f;
                    canvas.StrokeDashPattern = [2, 2];
                    // The dashed link starts just past the edge of the club's dot and stops 5
                    // short of the target's center, so it touches the rim of the open 4.5-radius
                    // circle.
                    canvas.DrawLine(ex + r + 1, mid, tx - 5, mid);
                    canvas.StrokeDashPattern = null;
                    canvas.StrokeSize = 2;
                    canvas.DrawCircle(tx, mid, 4.5f);
                }
            }
        }
    }
}
