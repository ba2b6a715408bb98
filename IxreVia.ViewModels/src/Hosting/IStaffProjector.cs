using IxreVia.Contracts.Staff;

namespace IxreVia.ViewModels.Hosting;

/// <summary>Projects staff some seasons ahead; the host app does the work.</summary>
public interface IStaffProjector
{
    /// <summary>
    /// Each person as projected <paramref name="seasons"/> seasons ahead, by staff id. People the
    /// projection has no path for are left out. Throws <see cref="StaffProjectionUnavailableException"/>
    /// when projecting is not available.
    /// </summary>
    Task<IReadOnlyDictionary<long, StaffRow>> ProjectAsync(
        StaffGame game, IReadOnlyList<StaffRow> people, int seasons, CancellationToken ct = default);
}
