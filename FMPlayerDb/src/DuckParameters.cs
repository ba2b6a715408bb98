using System.Globalization;
using System.Data.Common;
using DuckDB.NET.Data;

namespace FMPlayerDb;

#region Dynamic query binding

/// <summary>
/// Named-parameter binding for dynamic SQL, written against 
/// DbParameterCollection: the value is bound as a DuckDBParameter under the name 
/// without its '$' prefix, with null bound as DBNull.
/// </summary>
public static class DuckParameters
{
    /// <summary>
    /// TrimStart strips every leading '$', so "$id" binds as id. A null value is bound as DBNull.
    /// </summary>
    public static void AddNamed(this DbParameterCollection parameters, string name, object? value)
        => parameters.Add(new DuckDBParameter(name.TrimStart('$'), value ?? DBNull.Value));
}
#endregion

#region Value conversions

/// <summary>
/// Conversions for values read back from DuckDB, whatever runtime type the driver 
/// hands back for them, with invariant-culture parsing of strings.
/// </summary>
public static class DuckValues
{
    /// <summary>
    /// Reads DuckDB's INTEGER storage as a 64-bit value, from any runtime type the 
    /// engine may hand back. The narrower reads build on this.
    /// </summary>
    public static long Int64(object? value) => value switch
    {
        long v => v,
        int v => v,
        short v => v,
        sbyte v => v,
        byte v => v,
        ushort v => v,
        uint v => v,
        ulong v => checked((long)v),
        System.Numerics.BigInteger v => (long)v,
        decimal v => (long)v,
        double v => (long)v,
        float v => (long)v,
        bool v => v ? 1 : 0,
        string v => long.Parse(v, CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Int64 truncates fractions toward zero, so 2.9 becomes 2 and -2.9 becomes -2. The checked
    /// cast throws OverflowException outside the int range, e.g. for 3000000000.
    /// </summary>
    public static int Int32(object? value) => checked((int)Int64(value));

    /// <summary>
    /// Strings parse invariantly, so "1.5" reads as 1.5 under any culture.
    /// </summary>
    public static double Double(object? value) => value switch
    {
        double v => v,
        float v => v,
        decimal v => (double)v,
        long v => v,
        int v => v,
        System.Numerics.BigInteger v => (double)v,
        bool v => v ? 1 : 0,
        string v => double.Parse(v, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// "1" is true; any other string goes through bool.Parse. Numbers are true when non-zero after
    /// the Int64 read.
    /// </summary>
    public static bool Boolean(object? value) => value switch
    {
        bool v => v,
        string v => v == "1" || bool.Parse(v),
        _ => Int64(value) != 0,
    };

    /// <summary>
    /// Formattable values use the invariant culture, so 1.5 gives "1.5", never "1,5". Null gives an
    /// empty string.
    /// </summary>
    public static string String(object? value) => value switch
    {
        string v => v,
        IFormattable v => v.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };
}
#endregion
