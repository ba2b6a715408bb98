using System.Collections.Generic;
using System.Linq;

namespace FMDatabase.Save;

/// <summary>The decoded HHXM block: match exposures for one person. Area lists are ordered by
/// setting; an area with no rows is an empty list. Shapes are ordered by shape key.</summary>
public sealed record MatchExposureBlock(
    long Offset,
    int Length,
    byte Version,
    byte Format,
    IReadOnlyList<ShapeExposure> Shapes,
    IReadOnlyList<IReadOnlyList<SettingExposure>> Areas,
    System.DateOnly? LastUpdate,
    bool? Seeded)
{
    /// <summary>Exposure of one area's setting: the largest day value discounted by 1000
    /// per setting step away, at least 1000 and at most 10000.</summary>
    public int Exposure(ExposureArea area, int setting)
    {
        // Starting at 1000 sets the floor: an empty area, or rows discounted below 1000, give
        // 1000. For example, a 6000 row at setting 3 scores 4000 for setting 5.
        var best = 1000;
        // The area's numeric value must be a valid index into Areas.
        foreach (var row in Areas[(int)area])
            best = System.Math.Max(best, row.Value - 1000 * System.Math.Abs(row.Setting - setting));
        // The cap comes after the max, so any row above 10000 still yields 10000.
        return System.Math.Min(best, 10000);
    }

    /// <summary>Exposure of one shape: the largest shape-row value with exactly this key; 0
    /// when absent.</summary>
    public int Exposure(ushort shapeKey)
        => Shapes.Where(s => s.Key == shapeKey).Select(s => s.Value).DefaultIfEmpty().Max();

    /// <summary>The on-demand decay term: 200 units per 7 days since LastUpdate, floor; 0 when
    /// the date is not later than LastUpdate or LastUpdate is null.</summary>
    public int DecayFor(System.DateOnly date)
        => LastUpdate is System.DateOnly last && date > last
            ? (int)((date.DayNumber - last.DayNumber) * 200 / 7.0f)
            : 0;
}
