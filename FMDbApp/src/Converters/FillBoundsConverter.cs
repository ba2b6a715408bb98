using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // Turns a fill fraction into the proportional bounds of a bar drawn from the left of its
    // track (the bar sets AbsoluteLayoutFlags.All): 0.4 covers the first 40% of the track.
    public sealed class FillBoundsConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => new Rect(0, 0, value is double fill && !double.IsNaN(fill) ? Math.Clamp(fill, 0, 1) : 0, 1);

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
