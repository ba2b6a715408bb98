using Microsoft.Maui.Controls;

namespace FMDbApp.Controls;

/// <summary>
/// Reusable 0..<see cref="Max"/> star rating drawn with Unicode star characters — no extra
/// media assets to load. <see cref="Value"/> is two-way bindable and rounded to whole stars; the
/// stars are coloured with <see cref="ThemeColors.RagMid"/>.
/// </summary>
public sealed class StarRatingView : ContentView
{
    /// <summary>Rating value on the 0..<see cref="Max"/> scale (rounded to whole stars when drawn).</summary>
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(
        nameof(Value), typeof(double), typeof(StarRatingView), 0.0d,
        BindingMode.TwoWay, propertyChanged: OnChanged);

    /// <summary>Number of stars in the rating; <see cref="Value"/> is clamped to this range.</summary>
    public static readonly BindableProperty MaxProperty = BindableProperty.Create(
        nameof(Max), typeof(int), typeof(StarRatingView), 5,
        BindingMode.TwoWay, propertyChanged: OnChanged);

    private readonly Label _label;

    /// <summary>Rating value on the 0..<see cref="Max"/> scale; two-way bindable.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Number of stars in the rating; <see cref="Value"/> is clamped to this range.</summary>
    public int Max
    {
        get => (int)GetValue(MaxProperty);
        set => SetValue(MaxProperty, value);
    }

    public StarRatingView()
    {
        _label = new Label
        {
            TextColor = ThemeColors.RagMid,
            FontSize = 13,
            CharacterSpacing = 1
        };
        Content = _label;
        // Sets the text once so the stars show before any binding runs; with the defaults that is
        // five outline stars.
        UpdateText();
    }

    /// <summary>
    /// Value and Max share this handler, so either change rebuilds the whole star string.
    /// </summary>
    private static void OnChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is StarRatingView self)
        {
            self.UpdateText();
        }
    }

    private void UpdateText()
    {
        // A negative Max counts as zero stars, since a negative count passed to the string
        // constructor would throw.
        var max = Math.Max(Max, 0);
        // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. The clamp only affects
        // what is drawn: Value 6.2 with Max 5 shows five filled stars and still keeps 6.2. It also
        // stops max - filled from going negative.
        var filled = Math.Clamp((int)Math.Round(Value), 0, max);
        // Filled stars use the filled star glyph; the remainder use the outline star glyph.
        _label.Text = new string('★', filled) + new string('☆', max - filled);
    }
}
