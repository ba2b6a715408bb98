using System.Globalization;
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;

namespace FMDbApp.Converters
{
    // Renders one result letter (W/D/L): parameter "tone" yields its colour tone; without it
    // the letter itself, or "–" when there is no letter.
    public sealed class TieResultConverter : IValueConverter
    {
        /// <summary>
        /// A non-char value, null included, gives tone None or the dash; any other char gets tone
        /// None but is still shown as itself.
        /// </summary>
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => (parameter as string) == "tone"
                ? (value is char letter ? letter switch
                {
                    'W' => SeasonTone.Won,
                    'D' => SeasonTone.Drew,
                    'L' => SeasonTone.Lost,
                    _ => SeasonTone.None,
                } : SeasonTone.None)
                : (value as char?)?.ToString() ?? "–";

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
