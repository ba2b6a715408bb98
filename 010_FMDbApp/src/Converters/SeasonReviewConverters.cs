using System.Globalization;
using FMDbApp.Controls;
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // A season-review tone as a colour: good, up and won green; mid and drew amber; poor, down and lost red; flat and
    // none muted. The parameter picks the use: "tint" or "Bg" a faint fill, "edge" a half-strength stroke, anything
    // else ("plain", "RatingText" or none) the colour itself.
    public sealed class SeasonReviewToneToColorConverter : IValueConverter
    {
        public static Color ColorOf(SeasonTone tone) => tone switch
        {
            SeasonTone.Good or SeasonTone.Up or SeasonTone.Won => ThemeColors.Green,
            SeasonTone.Mid or SeasonTone.Drew => ThemeColors.Amber,
            SeasonTone.Poor or SeasonTone.Down or SeasonTone.Lost => ThemeColors.DangerLight,
            _ => ThemeColors.TextMuted,
        };

        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
        {
            var tone = value is SeasonTone t ? t : SeasonTone.None;
            var color = ColorOf(tone);
            return (parameter as string) switch
            {
                "tint" or "Bg" => tone == SeasonTone.None ? Colors.Transparent : color.WithAlpha(0.16f),
                "edge" => tone == SeasonTone.None ? ThemeColors.Line : color.WithAlpha(0.5f),
                _ => color,
            };
        }

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }

    // True for text with something in it.
    public sealed class StringNotNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is string text && text.Length > 0;

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }

    // A slot card's place on the pitch: its fractional left and top, its own width and its height left to its content.
    public sealed class SlotCardBoundsConverter : IValueConverter
    {
        public const double CardWidth = 190;

        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is SlotCard card
                ? new Rect(card.Left, card.Top, CardWidth, AbsoluteLayout.AutoSize)
                : new Rect(0, 0, 0, 0);

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
