using System.Globalization;
using Microsoft.Maui.Controls;

namespace FMDbApp.Converters
{
    // Passes a bool through; anything else reads as false.
    public sealed class BoolConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is true;

        public object ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is true;
    }
}
