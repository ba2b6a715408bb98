using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Settings;

namespace IxreVia.ViewModels.Staff;

/// <summary>The Staff Search columns' order, visibility and width, kept apart from the other lists';
/// its key is the page's name.</summary>
public sealed class StaffColumnLayoutStore : ColumnLayoutStore
{
    public StaffColumnLayoutStore(IUserSettings settings) : base(settings, "staff-search-columns") { }
}

/// <summary>One range filter — a column with an optional lower and upper bound.</summary>
public sealed class StaffRangeFilter
{
    /// <summary>
    /// The column is fixed for the filter's life, and only its bounds change.
    /// </summary>
    public StaffRangeFilter(StaffColumn column) => Column = column;

    public StaffColumn Column { get; }
    /// <summary>
    /// A null bound leaves that side open. Min is not checked against Max here.
    /// </summary>
    public double? Min { get; set; }
    public double? Max { get; set; }

    /// <summary>Whether either bound is set, so the filter narrows anything.</summary>
    public bool IsActive => Min is not null || Max is not null;
}
