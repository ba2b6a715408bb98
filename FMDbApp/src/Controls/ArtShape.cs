using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// One drawn graphic layer in a fixed art box: a path, a rounded box or an ellipse, painted with
/// an ink recipe or a solid colour at a given opacity, filled or stroked.
/// </summary>
internal sealed record ArtShape
{
    /// <summary>Path geometry string in the art box.</summary>
    public string? Path { get; init; }
    /// <summary>Rounded rectangle in the art box.</summary>
    public RectF? Box { get; init; }
    /// <summary>Corner radius of <see cref="Box"/>.</summary>
    public float Radius { get; init; }
    /// <summary>Ellipse centre.</summary>
    public PointF? Centre { get; init; }
    /// <summary>Ellipse radii.</summary>
    public SizeF Radii { get; init; }
    /// <summary>Paint recipe for the layer.</summary>
    public ArtInk? Ink { get; init; }
    /// <summary>Saturated solid colour.</summary>
    public Color? Solid { get; init; }
    /// <summary>Layer opacity.</summary>
    public float Opacity { get; init; } = 1f;
    /// <summary>Stroke width.</summary>
    public float StrokeWidth { get; init; }
    /// <summary>Round line caps.</summary>
    public bool RoundCap { get; init; }
    /// <summary>Clip geometry for the layer.</summary>
    public string? Clip { get; init; }
}
