// Stand-in for CommunityToolkit.Maui: BoolToObjectConverter, true -> TrueObject, otherwise FalseObject.
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Converters;

public class BoolToObjectConverter : IValueConverter
{
	public object? TrueObject { get; set; }
	public object? FalseObject { get; set; }

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> value is true ? TrueObject : FalseObject;

	/// <summary>
	/// Any value other than TrueObject gives false in this stub, unlike the toolkit, which throws
	/// unless the value equals FalseObject.
	/// </summary>
	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> Equals(value, TrueObject);
}
