using System.Globalization;
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // Places a season review slot card on its pitch: Left and Top are fractions of the pitch
    // (the card sets PositionProportional), the width is fixed and the height sizes to the card.
    public sealed class SlotCardBoundsConverter : IValueConverter
    {
        public const double CardWidth = 210;

        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is SlotCard card
                ? new Rect(card.Left, card.Top, CardWidth, AbsoluteLayout.AutoSize)
                : new Rect(0, 0, 0, 0);

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
