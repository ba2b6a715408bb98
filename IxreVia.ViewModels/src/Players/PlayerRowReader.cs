/*
 * Reads a named public instance property of a PlayerRow by reflection and returns it as a nullable
 * double.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

internal static class PlayerRowReader
{
    /// <summary>
    /// Keyed by exact name; a null entry records that no such property exists, so misses are cached
    /// too.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PropertyInfo?> Properties = new(StringComparer.Ordinal);

    public static double? Number(PlayerRow row, string property)
    {
        var value = Properties.GetOrAdd(property, name => typeof(PlayerRow).GetProperty(name, BindingFlags.Public | BindingFlags.Instance))?.GetValue(row);
        // Strings are excluded, so "12" gives null; other IConvertible values such as short
        // convert, while missing properties or null values give null.
        return value switch
        {
            int value32 => value32,
            long value64 => value64,
            double value64 => value64,
            float value32 => value32,
            decimal value128 => (double)value128,
            IConvertible convertible and not string => convertible.ToDouble(CultureInfo.InvariantCulture),
            _ => null
        };
    }
}
