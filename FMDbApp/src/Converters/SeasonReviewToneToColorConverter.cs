using System.Globalization;
using FMDbApp.Controls;
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // Colours a season review figure by its SeasonTone: no parameter or "plain" gives the text
    // colour, "tint" a faint fill of it behind a badge, "edge" a half-strength stroke.
    public sealed class SeasonReviewToneToColorConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
        {
            var color = value is SeasonTone tone ? ToneColor(tone) : ThemeColors.TextPrimary;
            return (parameter as string) switch
            {
                "tint" => color.WithAlpha(0.14f),
                "edge" => color.WithAlpha(0.5f),
                _ => color,
            };
        }

        public static Color ToneColor(SeasonTone tone) => tone switch
        {
            SeasonTone.Good or SeasonTone.Up or SeasonTone.Won => ThemeColors.Green,
            SeasonTone.Mid or SeasonTone.Drew => ThemeColors.Amber,
            SeasonTone.Poor or SeasonTone.Down or SeasonTone.Lost => ThemeColors.Danger,
            SeasonTone.Flat => ThemeColors.TextMuted,
            _ => ThemeColors.TextPrimary,
        };

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
