using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// A drop-in for a pill's flag image: a fixed 19x13 slot whose flag is
/// drawn synchronously in memory. Set Nation to a flag key and IsLit to
/// match the pill's lit state. Keys without art leave only the pill's
/// text (Has returns false).
public sealed class NationFlagView : GraphicsView
{
    public static readonly BindableProperty NationProperty =
        BindableProperty.Create(nameof(Nation), typeof(string), typeof(NationFlagView),
            string.Empty, propertyChanged: OnFlagChanged);

    public static readonly BindableProperty IsLitProperty =
        BindableProperty.Create(nameof(IsLit), typeof(bool), typeof(NationFlagView),
            false, propertyChanged: OnFlagChanged);

    public string Nation
    {
        get => (string)GetValue(NationProperty);
        set => SetValue(NationProperty, value);
    }

    public bool IsLit
    {
        get => (bool)GetValue(IsLitProperty);
        set => SetValue(IsLitProperty, value);
    }

    private readonly NationFlagDrawable _drawable = new();

    public NationFlagView()
    {
        // The 19x13 slot is not 3:2, so the drawable scales by about 1.056 and centres the flag
        // vertically.
        Drawable = _drawable;
        // Fixed 19x13 flag slot.
        WidthRequest = 19;
        HeightRequest = 13;
        // Touches pass through to the pill underneath.
        InputTransparent = true;
    }

    /// True for the keys NationFlagDrawable can draw.
    public static bool Has(string label) => NationFlagDrawable.Has(label);

    /// <summary>
    /// Both properties use this handler, and it copies both values each time so the drawable never
    /// holds one stale value.
    /// </summary>
    private static void OnFlagChanged(BindableObject bindable, object? oldValue,
        object? newValue)
    {
        if (bindable is not NationFlagView view) return;
        view._drawable.Nation = view.Nation;
        view._drawable.IsLit = view.IsLit;
        // Changing the drawable's properties does not redraw the view by itself.
        view.Invalidate();
    }
}
