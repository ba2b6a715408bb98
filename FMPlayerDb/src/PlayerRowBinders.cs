using System.Reflection;
using IxreVia.Contracts;
using SQLitePCL;

namespace FMPlayerDb;

/// <summary>
/// The <c>players</c> columns a <see cref="PlayerRow"/> carries, each with the binder that puts the
/// row's value into a prepared statement. A property is a column when the players schema, or
/// the computed columns the passes add, name it.
/// </summary>
public static class PlayerRowBinders
{
    private static readonly (string Column, Action<sqlite3_stmt, int, PlayerRow> Binder)[] Pairs = Build();

    /// <summary>The columns, in the order the properties are declared.</summary>
    public static string[] Columns { get; } = [.. Pairs.Select(pair => pair.Column)];

    /// <summary>One binder per entry of <see cref="Columns"/>, in the same order.</summary>
    public static Action<sqlite3_stmt, int, PlayerRow>[] Binders { get; } = [.. Pairs.Select(pair => pair.Binder)];

    private static (string, Action<sqlite3_stmt, int, PlayerRow>)[] Build()
    {
        var columns = new HashSet<string>(PlayerDbSchema.PlayerColumns, StringComparer.OrdinalIgnoreCase);
        var pairs = new List<(string, Action<sqlite3_stmt, int, PlayerRow>)>();
        foreach (var property in typeof(PlayerRow).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0
                || !(columns.Contains(property.Name) || PlayerDbSchema.IsComputedColumn(property.Name)))
                continue;
            if (Binder(property) is { } binder)
                pairs.Add((property.Name, binder));
        }
        return [.. pairs];
    }

    /// <summary>The binder for one property, by its type; null for a type no column stores.</summary>
    private static Action<sqlite3_stmt, int, PlayerRow>? Binder(PropertyInfo property)
    {
        var type = property.PropertyType;
        if (type == typeof(long)) return Typed<long>(property, PlayerDbWriter.Bind);
        if (type == typeof(long?)) return Typed<long?>(property, PlayerDbWriter.Bind);
        if (type == typeof(int)) return Typed<int>(property, (s, i, v) => PlayerDbWriter.Bind(s, i, (long)v));
        if (type == typeof(int?)) return Typed<int?>(property, PlayerDbWriter.Bind);
        if (type == typeof(bool)) return Typed<bool>(property, PlayerDbWriter.Bind);
        if (type == typeof(bool?)) return Typed<bool?>(property, PlayerDbWriter.Bind);
        if (type == typeof(double)) return Typed<double>(property, PlayerDbWriter.Bind);
        if (type == typeof(double?)) return Typed<double?>(property, PlayerDbWriter.Bind);
        if (type == typeof(string)) return Typed<string?>(property, PlayerDbWriter.Bind);
        return null;
    }

    private static Action<sqlite3_stmt, int, PlayerRow> Typed<T>(PropertyInfo property, Action<sqlite3_stmt, int, T> bind)
    {
        var get = property.GetGetMethod()!.CreateDelegate<Func<PlayerRow, T>>();
        return (statement, index, row) => bind(statement, index, get(row));
    }
}
