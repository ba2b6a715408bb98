/*
 * Draws a circular gauge through a GraphicsView whose drawable keeps its own copy of the bindable
 * values. Every ring property (value, maximum, label, attribute scale and diameter) leads to
 * UpdateDrawable, which copies the current values into the drawable and invalidates the view so
 * Draw runs again. The caption is a separate Label under the ring and never causes a redraw. Draw
 * works out the track, the coloured arc, the centred number and the optional label from the
 * diameter alone, and BuildArcPath builds the arc from short straight segments.
 */
using System.Globalization;
using FMDbApp.Services;
using Microsoft.Maui.Controls.Shapes;

namespace FMDbApp.Controls;

/// <summary>
/// A donut gauge: a full 360-degree track with a value arc drawn over it on the same
/// centre line. The sweep runs from the top, clockwise, and ends round-capped. The
/// value is written in the middle, with an optional small label beneath it, and an
/// optional caption sits under the ring.
/// </summary>
public sealed class ProgressCircleView : ContentView
{
    /// <summary>
    /// Value, Maximum, RingLabel and IsAttributeScale are all made by CreateRingProperty, so a
    /// change to any of them redraws the ring.
    /// </summary>
    public static readonly BindableProperty ValueProperty = CreateRingProperty(nameof(Value), 0d);
    public static readonly BindableProperty MaximumProperty = CreateRingProperty(nameof(Maximum), 100d);
    /// <summary>
    /// Caption has its own handler because it only affects the label under the ring; the drawable
    /// never reads it.
    /// </summary>
    public static readonly BindableProperty CaptionProperty = BindableProperty.Create(
        nameof(Caption),
        typeof(string),
        typeof(ProgressCircleView),
        string.Empty,
        BindingMode.TwoWay,
        propertyChanged: OnCaptionChanged);
    public static readonly BindableProperty RingLabelProperty = CreateRingProperty(nameof(RingLabel), string.Empty);
    public static readonly BindableProperty IsAttributeScaleProperty = CreateRingProperty(nameof(IsAttributeScale), false);
    /// <summary>
    /// Diameter has its own handler because, besides redrawing, it must also resize the
    /// GraphicsView; its default of 74 matches the drawable's own default.
    /// </summary>
    public static readonly BindableProperty DiameterProperty = BindableProperty.Create(
        nameof(Diameter),
        typeof(double),
        typeof(ProgressCircleView),
        74d,
        BindingMode.TwoWay,
        propertyChanged: OnDiameterChanged);

    private readonly GraphicsView _graphicsView;
    private readonly RingDrawable _drawable;
    private readonly Label _captionLabel;

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public bool IsAttributeScale
    {
        get => (bool)GetValue(IsAttributeScaleProperty);
        set => SetValue(IsAttributeScaleProperty, value);
    }

    public string RingLabel
    {
        get => (string)GetValue(RingLabelProperty);
        set => SetValue(RingLabelProperty, value);
    }

    public double Diameter
    {
        get => (double)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    public ProgressCircleView()
    {
        _drawable = new RingDrawable();
        // Diameter still holds its default of 74 during construction, so the canvas starts at 74
        // by 74 until the property is set.
        _graphicsView = new GraphicsView
        {
            Drawable = _drawable,
            WidthRequest = Diameter,
            HeightRequest = Diameter,
            HorizontalOptions = LayoutOptions.Center
        };

        // This label stays hidden until OnCaptionChanged gets a non-empty caption; the width cap
        // of 96 makes long captions wrap instead of widening the gauge.
        _captionLabel = new Label
        {
            FontSize = 10.5,
            FontFamily = "InterRegular",
            TextColor = ThemeColors.TextMoreMuted,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 96,
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false
        };

        Content = new VerticalStackLayout
        {
            Spacing = 5,
            HorizontalOptions = LayoutOptions.Center,
            Children = { _graphicsView, _captionLabel }
        };

        // Property-changed callbacks do not fire for default values, so this first sync is what
        // gives the drawable its starting state.
        UpdateDrawable();
    }

    /// <summary>
    /// The property type comes from the default's runtime type: 0d gives a double property,
    /// string.Empty a string one and false a bool one. The default must therefore already be the
    /// exact type the property holds.
    /// </summary>
    private static BindableProperty CreateRingProperty(string propertyName, object defaultValue) =>
        BindableProperty.Create(
            propertyName,
            defaultValue.GetType(),
            typeof(ProgressCircleView),
            defaultValue,
            BindingMode.TwoWay,
            propertyChanged: OnRingPropertyChanged);

    private static void OnRingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is ProgressCircleView circleView)
        {
            circleView.UpdateDrawable();
        }
    }

    /// <summary>
    /// A null caption is treated as empty, and an empty caption hides the label so it takes no
    /// space in the stack.
    /// </summary>
    private static void OnCaptionChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not ProgressCircleView circleView)
        {
            return;
        }

        var value = newValue as string ?? string.Empty;
        circleView._captionLabel.Text = value;
        circleView._captionLabel.IsVisible = value.Length > 0;
    }

    private static void OnDiameterChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // A value that is not a double is ignored, and the previous size stays in place.
        if (bindable is not ProgressCircleView circleView || newValue is not double diameter)
        {
            return;
        }

        circleView._graphicsView.WidthRequest = diameter;
        circleView._graphicsView.HeightRequest = diameter;
        circleView.UpdateDrawable();
    }

    private void UpdateDrawable()
    {
        _drawable.Value = Value;
        // A zero or negative maximum becomes 100 before it reaches the drawable, so Value 40 with
        // Maximum 0 draws as 40 percent.
        _drawable.Maximum = Maximum <= 0 ? 100 : Maximum;
        _drawable.IsAttributeScale = IsAttributeScale;
        _drawable.Diameter = Diameter;
        _drawable.RingLabel = RingLabel ?? string.Empty;
        // Invalidate queues a redraw; without it the new values would appear only on the next
        // unrelated repaint.
        _graphicsView.Invalidate();
    }

    /// <summary>
    /// Holds plain copies of the view's values, written only by UpdateDrawable, and paints from
    /// them on each Draw call.
    /// </summary>
    private sealed class RingDrawable : IDrawable
    {
        public double Value { get; set; }
        public double Maximum { get; set; } = 100;
        public bool IsAttributeScale { get; set; }
        public double Diameter { get; set; } = 74;
        public string RingLabel { get; set; } = string.Empty;

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var size = (float)Diameter;
            // For the default size of 74, the stroke is 6, the radius is (74 - 12 - 6) / 2 = 28
            // and the centre is 37. The stroke's outer edge is then 31 from the centre, which
            // leaves a 6 unit margin inside the canvas.
            var stroke = size < 60f ? 5f : 6f;
            var radius = (size - (stroke * 2f) - 6f) / 2f;
            var center = size / 2f;
            // The clamp makes a value above the maximum draw a full ring and a negative value draw
            // none; Value 15 with Maximum 20 gives 75.
            var percent = Maximum <= 0 ? 0d : Math.Clamp(Value / Maximum * 100d, 0d, 100d);

            // The track is painted first, as a full circle with flat ends, so the arc drawn next
            // sits on top of it.
            canvas.StrokeSize = stroke;
            canvas.StrokeLineCap = LineCap.Butt;
            canvas.StrokeColor = ThemeColors.RingTrack;
            canvas.DrawEllipse(center - radius, center - radius, radius * 2f, radius * 2f);

            if (percent > 0)
            {
                // The attribute palette is used only when the scale flag is set and the maximum is
                // exactly 20, and the value is rounded to a whole number first. Every other case
                // uses ScaleColor on the raw value and maximum.
                if (IsAttributeScale && Maximum == 20)
                {
                    canvas.StrokeColor = ThemeColors.AttributeColor((int)Math.Round(Value));
                }
                else
                {
                    canvas.StrokeColor = ThemeColors.ScaleColor(Value, Maximum);
                }

                // Round caps apply only to the arc; the track is a closed circle with no ends to
                // show.
                canvas.StrokeLineCap = LineCap.Round;
                canvas.DrawPath(BuildArcPath(center, radius, percent));
            }

            // For a size of 74 this is round(17.39) = 17.
            var numberSize = (float)Math.Round(size * 0.235);
            var ringLabel = RingLabel ?? string.Empty;
            var hasRingLabel = ringLabel.Length > 0;

            canvas.FontColor = ThemeColors.TextHeading;
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
            canvas.FontSize = numberSize;
            // With a maximum of 20, a fractional value always keeps one decimal, so 14.04 shows as
            // 14.0. Other values drop a zero decimal, so 14.04 shows as 14 and 72.46 as 72.5.
            var displayText = Maximum == 20 && Value % 1 != 0
                ? Value.ToString("0.0", CultureInfo.CurrentCulture)
                : Value.ToString("0.#", CultureInfo.CurrentCulture);
            // When a label is present, the number moves up by 30 percent of its font size (5.1 for
            // size 74). The label is drawn 70 percent of that size below centre (11.9), so the two
            // sit as a pair around the middle.
            var numberLift = hasRingLabel ? numberSize * 0.3f : 0;
            canvas.DrawString(
                displayText,
                0,
                -numberLift,
                size,
                size,
                HorizontalAlignment.Center,
                VerticalAlignment.Center);

            if (!hasRingLabel)
            {
                return;
            }

            canvas.FontColor = ThemeColors.TextMoreMuted;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            // The font size never goes below 7, so very small rings keep a readable label; for
            // size 74 it is round(8.51) = 9.
            canvas.FontSize = Math.Max(7f, (float)Math.Round(size * 0.115));
            canvas.DrawString(
                ringLabel,
                0,
                numberSize * 0.7f,
                size,
                size,
                HorizontalAlignment.Center,
                VerticalAlignment.Center);
        }

        /// <summary>
        /// Builds the arc as a polyline rather than a true arc, with at most 5 degrees per segment
        /// and at least 2 segments.
        /// </summary>
        private static PathF BuildArcPath(float center, float radius, double percent)
        {
            var sweepDegrees = percent / 100d * 360d;
            // For 75 percent, 270 degrees gives 54 segments and 55 points. A 1 percent arc of 3.6
            // degrees would round up to 1 segment and is raised to 2.
            var segments = Math.Max(2, (int)Math.Ceiling(sweepDegrees / 5d));
            var path = new PathF();

            // The loop bound is inclusive so the last point lands exactly on the end of the sweep.
            for (var index = 0; index <= segments; index++)
            {
                // Starting at -90 degrees puts the first point at the top, and since canvas y
                // grows downward, increasing angles move clockwise.
                var angle = ((-90d + (sweepDegrees * index / segments)) * Math.PI) / 180d;
                var x = center + (radius * Math.Cos(angle));
                var y = center + (radius * Math.Sin(angle));

                if (index == 0)
                {
                    path.MoveTo((float)x, (float)y);
                }
                else
                {
                    path.LineTo((float)x, (float)y);
                }
            }

            return path;
        }
    }
}
