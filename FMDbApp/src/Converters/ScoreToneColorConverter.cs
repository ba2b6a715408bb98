using System.Globalization;
using FMDbApp.Controls;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // The ink of a squad figure by its tone: the bands run green, heading, amber, red as ThemeColors.FitColor and
    // AttributeColor draw them; Primary is the heading colour and Default plain text.
    public sealed class ScoreToneColorConverter : IValueConverter
    {
        public static Color ColorOf(ScoreTone tone) => tone switch
        {
            ScoreTone.Good => ThemeColors.RagGood,
            ScoreTone.High => ThemeColors.TextHeading,
            ScoreTone.Mid => ThemeColors.RagMid,
            ScoreTone.Low => ThemeColors.RagLow,
            ScoreTone.Primary => ThemeColors.TextHeading,
            ScoreTone.Default => ThemeColors.TextPrimary,
            _ => ThemeColors.TextMuted,
        };

        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => ColorOf(value is ScoreTone tone ? tone : ScoreTone.None);

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
