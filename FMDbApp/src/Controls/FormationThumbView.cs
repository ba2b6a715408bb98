/*
 * Renders a fixed 120×76 pitch thumbnail with one dot per formation slot. The formation is
 * captured once at construction and never replaced, so showing a different formation needs a new
 * view. Only IsOn can change afterwards, and its setter redraws only when the value actually
 * changes.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using IxreVia.ViewModels.Squad;

namespace FMDbApp.Controls;

/// <summary>A small pitch diagram with the formation's player positions, used as a formation card thumbnail.
/// Input-transparent: the enclosing button takes the tap.</summary>
public sealed class FormationThumbView : GraphicsView
{
    private readonly ThumbDrawable _drawable;

    public FormationThumbView(SquadFormation formation)
    {
        _drawable = new ThumbDrawable(formation);
        Drawable = _drawable;
        WidthRequest = 120;
        HeightRequest = 76;
        InputTransparent = true;
    }

    /// <summary>Highlights the player dots when this thumbnail is the current pick.</summary>
    public bool IsOn { get => _drawable.IsOn; set { if (_drawable.IsOn != value) { _drawable.IsOn = value; Invalidate(); } } }

    private sealed class ThumbDrawable : IDrawable
    {
        private readonly SquadFormation formation;
        public bool IsOn { get; set; }
        public ThumbDrawable(SquadFormation formation) => this.formation = formation;

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Pitch lines sit 3 points inside each edge, so the 120×76 size gives a 114×70 playing
            // area starting at (3, 3).
            float w = rect.Width - 6, h = rect.Height - 6, x = rect.X + 3, y = rect.Y + 3;
            // Turf
            canvas.FillColor = ThemeColors.PitchTurf;
            canvas.FillRoundedRectangle(rect.X, rect.Y, rect.Width, rect.Height, 4);
            canvas.StrokeColor = ThemeColors.PitchLine;
            canvas.StrokeSize = 1;
            canvas.DrawRectangle(x, y, w, h);                                       // touchlines
            canvas.DrawLine(x + w / 2, y, x + w / 2, y + h);                        // halfway
            canvas.DrawCircle(x + w / 2, y + h / 2, h * 0.16f);
            // Boxes are 15% of the area's width and 56% of its height, centred vertically: on
            // 114×70 that is 17.1×39.2, starting 15.4 points below the top line.
            float boxW = w * 0.15f, boxH = h * 0.56f;
            canvas.DrawRectangle(x, y + (h - boxH) / 2, boxW, boxH);                // left box
            canvas.DrawRectangle(x + w - boxW, y + (h - boxH) / 2, boxW, boxH);     // right box
            // Players
            canvas.FillColor = IsOn ? ThemeColors.AccentLight : ThemeColors.TextMuted;
            foreach (SquadFormationSlot slot in formation.Slots)
            {
                // Slot Left and Top are read as percentages of the playing area, so Left 50, Top
                // 25 on 114×70 lands at (60, 20.5).
                float px = x + (float)(slot.Left / 100.0) * w;
                float py = y + (float)(slot.Top / 100.0) * h;
                canvas.FillCircle(px, py, 3.5f);
            }
        }
    }
}
