using System.Globalization;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

// A small ring showing a score: a track with a percent progress arc around the number.
// Its content is set through Show.
public sealed partial class MiniRingView : GraphicsView
{
    private readonly RingDrawable _drawable = new();

    public MiniRingView(double diameter = 26)
    {
        Drawable = _drawable;
        Diameter = diameter;
    }

    public double Diameter
    {
        get => _drawable.Diameter;
        set
        {
            // The view is sized to the diameter because the drawable lays itself out from Diameter
            // rather than from the rect it is given.
            _drawable.Diameter = value;
            WidthRequest = value;
            HeightRequest = value;
        }
    }

    public bool IsAbility => _drawable.IsAbility;

    public void Show(double? value, double maximum, bool isAbility = false,
        double? extra = null, string text = null, ScoreTone tone = ScoreTone.None)
    {
        // A null tone leaves the choice of colour to the drawable.
        _drawable.Tone = tone switch
        {
            ScoreTone.Good => ThemeColors.RagGood,
            ScoreTone.Mid => ThemeColors.RagMid,
            ScoreTone.Low => ThemeColors.RagLow,
            ScoreTone.Primary => ThemeColors.TextHeading,
            _ => null, // the scale colour (or green for ability) in the drawable
        };
        _drawable.Value = value;
        // A non-positive maximum falls back to 100, so percentages stay defined.
        _drawable.Maximum = maximum <= 0 ? 100 : maximum;
        _drawable.IsAbility = isAbility;
        _drawable.Extra = extra;
        // The value is rounded with the invariant culture, so 72.6 shows "73". A missing value
        // shows a dash.
        _drawable.Text = text ?? (value is { } v ? v.ToString("0", CultureInfo.InvariantCulture) : "—");
        Invalidate();
    }
}
