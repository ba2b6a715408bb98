using System.Globalization;
using FMDbApp.Controls;
using IxreVia.ViewModels.Ambitions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // An ambition's colour by its state. With the parameter "Mark" it colours the tick or cross; without, the
    // summary line, which a settled ambition mutes.
    public sealed class AmbitionStateColorConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
        {
            var state = value is AmbitionState s ? s : AmbitionState.CantTell;
            if ((parameter as string) == "Mark")
                return state switch
                {
                    AmbitionState.Met or AmbitionState.Over => ThemeColors.Green,
                    AmbitionState.Missed => ThemeColors.DangerLight,
                    AmbitionState.AtRisk => ThemeColors.Amber,
                    AmbitionState.OnTrack => ThemeColors.AccentLight,
                    _ => ThemeColors.TextMoreMuted,
                };
            return state switch
            {
                AmbitionState.Met or AmbitionState.Missed => ThemeColors.TextMuted,
                AmbitionState.CantTell => ThemeColors.TextMoreMuted,
                _ => ThemeColors.TextPrimary,
            };
        }

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }

    // A met ambition's summary is struck through; every other state is plain.
    public sealed class AmbitionStateDecorationsConverter : IValueConverter
    {
        public object Convert(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => value is AmbitionState.Met ? TextDecorations.Strikethrough : TextDecorations.None;

        public object? ConvertBack(object? value, System.Type? targetType, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
