using System;
using System.Globalization;
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Converters
{
    // Projects fractional pitch coordinates onto an overlay of a known size:
    // values = [position marker or pitch window, overlay width, overlay height].
    public sealed class PitchPlaceConverter : IMultiValueConverter
    {
        public const double MarkerWidth = 104;   // a plain pitch-position pill
        public const double RolesWidth = 228;    // wider, for a pill carrying tactical-role text
        private const double CircleSize = 90;    // diameter of the halfway circle

        // The height of a marker pill: its fixed part, plus a line per tactical role.
        public static double MarkerHeight(PositionMarker marker) => 72
            + (marker.HasRoles ? 9 + marker.Roles.Count * 17 : 0);

        // A position marker is centred on its fractional pitch position, kept inside the overlay.
        public object? Convert(
            object?[]? values, System.Type? targetType, object? parameter, CultureInfo? culture)
        {
            // Missing values, non-double sizes or a non-positive size all give an empty rect, so
            // nothing is placed until both sizes are positive doubles.
            if (values is null || values.Length < 3
                || values[1] is not double width || values[2] is not double height
                || width <= 0 || height <= 0)
            {
                return new Rect(0, 0, 0, 0);
            }

            var marker = values[0] as PositionMarker;

            if (marker is not null)
            {
                double markerWidth = marker.HasRoles ? RolesWidth : MarkerWidth;
                double markerHeight = MarkerHeight(marker);
                // The upper bound is floored at 0 because Math.Clamp throws when max is below min,
                // as for an overlay narrower than the marker. Example: width 400, Left 0.95, plain
                // pill: 380 − 52 = 328, clamped to 296.
                return new Rect(
                    Math.Clamp(marker.Left * width - markerWidth / 2, 0, Math.Max(0, width - markerWidth)),
                    Math.Clamp(marker.Top * height - markerHeight / 2, 0, Math.Max(0, height - markerHeight)),
                    markerWidth,
                    markerHeight);
            }

            // A pitch window with a halfway position yields a thin line down the pitch, or,
            // for parameter "circle", a circle centred on the halfway position and the window's centre.
            if (values[0] is PitchWindow window && window.Halfway is double halfway)
            {
                // 45 is half of CircleSize, so the circle's centre falls on the point; the line is
                // 1.6 wide and centred on halfway.
                return (parameter as string) == "circle"
                    ? new Rect(halfway * width - 45, window.CentreTop * height - 45, CircleSize, CircleSize)
                    : new Rect(halfway * width - 0.8, 0, 1.6, height);
            }

            return new Rect(0, 0, 0, 0);
        }

        public object[] ConvertBack(object? value, System.Type[]? targetTypes, object? parameter, CultureInfo? culture)
            => throw new System.NotSupportedException();
    }
}
