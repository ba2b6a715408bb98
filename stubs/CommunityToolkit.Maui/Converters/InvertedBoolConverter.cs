// Stand-in for CommunityToolkit.Maui: InvertedBoolConverter, true -> false, false (or no value) -> true.
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Converters;

public class InvertedBoolConverter : IValueConverter
{
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is not true;

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> Convert(value, targetType, parameter, culture);
}
