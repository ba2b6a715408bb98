using System.Globalization;
using Microsoft.Maui.Controls;

namespace FMDbApp.Converters
{
    // Turns true into false and back; anything that is not a bool reads as false, so it shows as true.
    public sealed class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is not true;

        public object ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is not true;
    }
}
