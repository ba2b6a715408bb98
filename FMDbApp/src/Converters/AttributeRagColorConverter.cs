using System.Globalization;
using FMDbApp.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // Colours a 1-20 attribute by its band (ThemeColors.AttributeColor); a value that is not a number shows muted.
    public sealed class AttributeRagColorConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => AttributeValue.Of(value) is { } attribute ? ThemeColors.AttributeColor(attribute) : ThemeColors.TextMuted;

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }

    // The same for an attribute where low is good (injury proneness, dirtiness): ThemeColors.InvertedAttributeColor.
    public sealed class InvertedAttributeRagColorConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => AttributeValue.Of(value) is { } attribute ? ThemeColors.InvertedAttributeColor(attribute) : ThemeColors.TextMuted;

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }

    internal static class AttributeValue
    {
        // Numbers and numeric text round to the whole attribute; anything else is no value.
        public static int? Of(object? value) => value switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)System.Math.Round(d, System.MidpointRounding.AwayFromZero),
            float f => (int)System.Math.Round(f, System.MidpointRounding.AwayFromZero),
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                => (int)System.Math.Round(d, System.MidpointRounding.AwayFromZero),
            _ => null,
        };
    }
}
