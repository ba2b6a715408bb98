/*
 * Wraps a ProgressCircleView in a rounded Border and exposes its settings as bindable properties.
 * Any change to a ring property recopies all six values into the inner ring through UpdateRing.
 * Selection is kept separate: IsSelected only recolours the border's stroke and background through
 * UpdateSelection. The constructor builds both children before running each update once, so the
 * ring starts out matching this view's defaults.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Windows.Input;

namespace FMDbApp.Controls;

// A progress ring that doubles as a selector: tapping it runs TapCommand with
// TapCommandParameter, and the selected state shows an accent border and tint.
public sealed class SelectableRingView : ContentView
{
    /// <summary>
    /// Carries the selection colours and the tap recognizer, with the ring as its content.
    /// </summary>
    private readonly Border _border;
    private readonly ProgressCircleView _ring;

    /// <summary>
    /// Value, Maximum, Caption, Diameter, RingLabel and IsAttributeScale share OnRingChanged, so
    /// changing any one of them pushes all six to the ring.
    /// </summary>
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SelectableRingView), 0d, propertyChanged: OnRingChanged);
    public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(SelectableRingView), 100d, propertyChanged: OnRingChanged);
    public static readonly BindableProperty CaptionProperty = BindableProperty.Create(nameof(Caption), typeof(string), typeof(SelectableRingView), string.Empty, propertyChanged: OnRingChanged);
    public static readonly BindableProperty DiameterProperty = BindableProperty.Create(nameof(Diameter), typeof(double), typeof(SelectableRingView), 74d, propertyChanged: OnRingChanged);
    public static readonly BindableProperty RingLabelProperty = BindableProperty.Create(nameof(RingLabel), typeof(string), typeof(SelectableRingView), string.Empty, propertyChanged: OnRingChanged);
    public static readonly BindableProperty IsAttributeScaleProperty = BindableProperty.Create(nameof(IsAttributeScale), typeof(bool), typeof(SelectableRingView), false, propertyChanged: OnRingChanged);
    /// <summary>
    /// Has its own callback, so toggling selection never touches the ring's values.
    /// </summary>
    public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(SelectableRingView), false, propertyChanged: OnSelectionChanged);
    /// <summary>
    /// Has no default, so it is null and a tap does nothing until a command is bound.
    /// </summary>
    public static readonly BindableProperty TapCommandProperty = BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(SelectableRingView));
    public static readonly BindableProperty TapCommandParameterProperty = BindableProperty.Create(nameof(TapCommandParameter), typeof(object), typeof(SelectableRingView));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }
    public string RingLabel { get => (string)GetValue(RingLabelProperty); set => SetValue(RingLabelProperty, value); }
    public bool IsAttributeScale { get => (bool)GetValue(IsAttributeScaleProperty); set => SetValue(IsAttributeScaleProperty, value); }
    public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
    public ICommand? TapCommand { get => (ICommand?)GetValue(TapCommandProperty); set => SetValue(TapCommandProperty, value); }
    public object? TapCommandParameter { get => GetValue(TapCommandParameterProperty); set => SetValue(TapCommandParameterProperty, value); }

    public SelectableRingView()
    {
        // Must be created before the Border, which takes it as Content, and before UpdateRing,
        // which writes into it.
        _ring = new ProgressCircleView();
        _border = new Border
        {
            Padding = new Thickness(8, 6),
            StrokeShape = new RoundRectangle { CornerRadius = 9 },
            Stroke = Colors.Transparent,
            BackgroundColor = Colors.Transparent,
            Content = _ring
        };
        var tap = new TapGestureRecognizer();
        // The parameter is read when the tap happens, so a later change to TapCommandParameter
        // still applies.
        tap.Tapped += (_, _) => TapCommand?.Execute(TapCommandParameter);
        // Attached to the border rather than the ring, so the padding around the ring also
        // responds to taps.
        _border.GestureRecognizers.Add(tap);

        Content = _border;
        // Property-changed callbacks do not run for default values, so without these calls the
        // ring would never receive, for example, this view's Diameter of 74.
        UpdateRing();
        UpdateSelection();
    }

    /// <summary>
    /// The as-cast with ?. makes a call from any other bindable type a no-op.
    /// </summary>
    private static void OnRingChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        (bindable as SelectableRingView)?.UpdateRing();
    }

    private static void OnSelectionChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        (bindable as SelectableRingView)?.UpdateSelection();
    }

    private void UpdateRing()
    {
        _ring.Diameter = Diameter;
        _ring.Maximum = Maximum;
        _ring.Value = Value;
        _ring.Caption = Caption;
        _ring.RingLabel = RingLabel;
        _ring.IsAttributeScale = IsAttributeScale;
    }

    private void UpdateSelection()
    {
        // Stroke and background change together, and deselecting sets both back to transparent,
        // matching how the constructor first builds the border.
        _border.Stroke = IsSelected ? ThemeColors.AccentEdge : Colors.Transparent;
        _border.BackgroundColor = IsSelected ? ThemeColors.AccentTint : Colors.Transparent;
    }
}
