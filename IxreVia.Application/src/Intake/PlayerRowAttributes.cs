using System.Reflection;
using FMDatabase;
using FMTools.Projection;
using IxreVia.Contracts;

namespace IxreVia.Application.Intake;

/// <summary>
/// Moves attributes between their three shapes: a <see cref="PlayerRow"/>'s columns, the
/// builder's <see cref="AttributeType"/> map, and the save's column-named bag
/// (<see cref="PersonRecord.AttributeOffsets"/> names). A value of zero or below is an
/// attribute he does not have and is left out of every map.
/// </summary>
public static class PlayerRowAttributes
{
    /// <summary>The row's int column for each attribute type it carries.</summary>
    private static readonly (AttributeType Attribute, PropertyInfo Column)[] Columns =
        [.. Enum.GetValues<AttributeType>()
            .Select(attribute => (attribute, Column: typeof(PlayerRow).GetProperty(attribute.ToString())))
            .Where(c => c.Column is not null && c.Column.PropertyType == typeof(int))
            .Select(c => (c.attribute, c.Column!))];

    /// <summary>The save's position keys and the row column each is rated in.</summary>
    private static readonly (string Key, Func<PlayerRow, int> Rating)[] PositionColumns =
    [
        ("GK", r => r.PosGoalkeeper),
        ("DL", r => r.PosDefenderLeft),
        ("DC", r => r.PosDefenderCentre),
        ("DR", r => r.PosDefenderRight),
        ("DM", r => r.PosDefensiveMidfielder),
        ("ML", r => r.PosMidfielderLeft),
        ("MC", r => r.PosMidfielderCentre),
        ("MR", r => r.PosMidfielderRight),
        ("AML", r => r.PosAttackingMidfielderLeft),
        ("AMC", r => r.PosAttackingMidfielderCentre),
        ("AMR", r => r.PosAttackingMidfielderRight),
        ("ST", r => r.PosStriker),
        ("WBL", r => r.PosWingBackLeft),
        ("WBR", r => r.PosWingBackRight),
    ];

    /// <summary>A row's attributes as the builder takes them.</summary>
    public static IReadOnlyDictionary<AttributeType, int> Flatten(PlayerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var attributes = new Dictionary<AttributeType, int>();
        foreach (var (attribute, column) in Columns)
        {
            if ((int)column.GetValue(row)! is var value and > 0)
            {
                attributes[attribute] = value;
            }
        }

        return attributes;
    }

    /// <summary>
    /// An intake prospect's attribute block (indexed as <see cref="PersonRecord.AttributeOffsets"/>)
    /// as the builder takes it. Entries the builder has no type for, such as the feet, are left out.
    /// </summary>
    public static IReadOnlyDictionary<AttributeType, int> Baseline(IReadOnlyList<int> attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        var baseline = new Dictionary<AttributeType, int>();
        foreach (var (index, column) in PersonRecord.AttributeOffsets)
        {
            if (index < attributes.Count && attributes[index] > 0 && Enum.TryParse<AttributeType>(column, out var attribute))
            {
                baseline[attribute] = attributes[index];
            }
        }

        return baseline;
    }

    /// <summary>A builder map as the save's column-named bag.</summary>
    public static Dictionary<string, int> ByColumnName(IReadOnlyDictionary<AttributeType, int> attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        var named = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (attribute, value) in attributes)
        {
            if (value > 0)
            {
                named[attribute.ToString()] = value;
            }
        }

        return named;
    }

    /// <summary>His foot strengths, by the bag's column names.</summary>
    public static IReadOnlyList<(string Column, int Value)> Feet(PlayerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        List<(string Column, int Value)> feet = [];
        if (row.LeftFoot > 0)
        {
            feet.Add(("LeftFoot", row.LeftFoot));
        }

        if (row.RightFoot > 0)
        {
            feet.Add(("RightFoot", row.RightFoot));
        }

        return feet;
    }

    /// <summary>His position ratings keyed as the save names its slots (GK, DL, DC, ... WBR).</summary>
    public static Dictionary<string, int> Positions(PlayerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return PositionColumns.ToDictionary(p => p.Key, p => p.Rating(row), StringComparer.Ordinal);
    }
}
