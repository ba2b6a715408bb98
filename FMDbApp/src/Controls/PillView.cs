using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// A rounded Border with the accent-chip tint (AccentEdge stroke, AccentTint fill,
/// AccentChipText label) holding a short text label.
/// </summary>
public sealed class PillView : ContentView
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text), typeof(string), typeof(PillView), string.Empty,
        propertyChanged: OnTextChanged);

    public static readonly BindableProperty IsOffProperty = BindableProperty.Create(
        nameof(IsOff), typeof(bool), typeof(PillView), false,
        propertyChanged: OnIsOffChanged);

    private readonly Label _label;
    private readonly Border _border;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    // "Off" keeps the pill on the surface but switches it to the muted look.
    public bool IsOff
    {
        get => (bool)GetValue(IsOffProperty);
        set => SetValue(IsOffProperty, value);
    }

    public PillView()
    {
        // Property-changed callbacks do not run for default values, so the default "on" colours
        // are set here directly.
        _label = new Label
        {
            FontSize = 11.5,
            FontFamily = "InterRegular",
            TextColor = ThemeColors.AccentChipText
        };
        // Start alignment keeps the chip sized to its text instead of stretching.
        _border = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 7 },
            Stroke = ThemeColors.AccentEdge,
            StrokeThickness = 1,
            BackgroundColor = ThemeColors.AccentTint,
            Padding = new Thickness(8, 2),
            HorizontalOptions = LayoutOptions.Start,
            Content = _label
        };
        Content = _border;
    }

    private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is PillView view)
            view._label.Text = (string)newValue;
    }

    // Optional emphasis colour, applied to the label with a matching tint and border wash.
    public static readonly BindableProperty ToneProperty = BindableProperty.Create(
        nameof(Tone), typeof(Color), typeof(PillView), null,
        propertyChanged: (b, _, v) => { if (v is Color c) ((PillView)b).SetTone(c, ((PillView)b).IsBold); });

    /// <summary>
    /// Re-applies the tone with the new weight. Without a Tone, IsBold has no visible effect. The
    /// Tone callback reads IsBold, so the two can be set in either order.
    /// </summary>
    public static readonly BindableProperty IsBoldProperty = BindableProperty.Create(
        nameof(IsBold), typeof(bool), typeof(PillView), false,
        propertyChanged: (b, _, v) => { if (b is PillView p && p.Tone is { } c) p.SetTone(c, (bool)v); });

    public Color? Tone
    {
        get => (Color?)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public bool IsBold
    {
        get => (bool)GetValue(IsBoldProperty);
        set => SetValue(IsBoldProperty, value);
    }

    /// <summary>
    /// Writes the same three colours as the IsOff callback, so whichever ran last decides the look.
    /// Stroke uses 0.55 alpha and fill 0.14 alpha of the tone.
    /// </summary>
    public void SetTone(Color tone, bool bold = false)
    {
        _border.Stroke = tone.WithAlpha(0.55f);
        _border.BackgroundColor = tone.WithAlpha(0.14f);
        _label.TextColor = tone;
        // Bold pills read semibold, the others regular.
        _label.FontFamily = bold ? "InterSemiBold" : "InterRegular";
    }

    // Off: transparent fill, plain line stroke and the muted text colour.
    private static void OnIsOffChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Ignores other bindables and non-bool values.
        if (bindable is not PillView view || newValue is not bool off)
            return;
        view._border.BackgroundColor = off ? Colors.Transparent : ThemeColors.AccentTint;
        view._border.Stroke = off ? ThemeColors.Line : ThemeColors.AccentEdge;
        view._label.TextColor = off ? ThemeColors.TextMoreMuted : ThemeColors.AccentChipText;
    }
}
