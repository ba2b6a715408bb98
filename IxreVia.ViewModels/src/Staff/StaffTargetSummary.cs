/*
 * Builds a staff plan summary by fetching every target's current row from the career gateway in
 * one search. ReadAsync returns the shared Empty instance without calling the gateway when the
 * plan has no targets. The local helpers Ca and Make both read the rows dictionary, keyed by staff
 * id. The result holds a sorted display list of all targets and, per role key, the best value
 * among active internal targets.
 */
using System.Globalization;

using IxreVia.Contracts;
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Staff;

public sealed record HubStaffTarget(
    long StaffId, string Name, string Role, string Detail, int? RoleCa, bool Active)
{
    /// <summary>
    /// A null RoleCa is shown as a dash.
    /// </summary>
    public string RoleCaText => RoleCa?.ToString(CultureInfo.CurrentCulture) ?? "–";
}

public sealed record StaffTargetSummary(
    IReadOnlyList<HubStaffTarget> All,
    IReadOnlyDictionary<string, int> Active)
{
    public static StaffTargetSummary Empty { get; } =
        new(Array.Empty<HubStaffTarget>(), new Dictionary<string, int>());

    public static async Task<StaffTargetSummary> ReadAsync(
        ICareerGateway gateway, string careerKey, StaffPlanDocument plan,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Targets.Count == 0) return Empty;

        // The ids are made distinct, so a page size of ids.Length starting at offset 0 can hold
        // every requested staff member once.
        var ids = plan.Targets.Select(t => t.StaffId).Distinct().ToArray();
        var page = await gateway
            .SearchStaffAsync(careerKey, new StaffSearchRequest(
                new StaffFilter { Ids = ids }, Array.Empty<SortSpec>(), 0, ids.Length),
                ct);
        var rows = page.Rows.ToDictionary(r => r.StaffId);

        // Yields null if the staff row is missing, the role key is unknown or the column value is
        // null; otherwise it converts the value with the invariant culture.
        int? Ca(StaffPlanTarget t) =>
            rows.TryGetValue(t.StaffId, out var r)
                && StaffRoles.Find(t.RoleKey) is { } role
                && StaffColumns.Value(r, role.Column) is { } v
                ? Convert.ToInt32(v, CultureInfo.InvariantCulture)
                : null;

        HubStaffTarget Make(StaffPlanTarget t)
        {
            var role = StaffRoles.Find(t.RoleKey)?.Label ?? t.RoleKey;
            rows.TryGetValue(t.StaffId, out var row);
            // For example, club "X" and age 27 give "X · 27"; a null age becomes empty and is
            // filtered out, leaving "X".
            var detail = row is null
                ? "Not in this import"
                : string.Join(" · ",
                    new[] { row.ClubName ?? "No contract", row.Age?.ToString(CultureInfo.CurrentCulture) ?? "" }
                        .Where(x => x.Length > 0));
            return new HubStaffTarget(t.StaffId, row?.Name ?? t.Name ?? "Unknown",
                role, detail, Ca(t), t.Active);
        }

        var all = plan.Targets.Select(Make)
            .OrderBy(t => t.Role, StringComparer.CurrentCulture)
            .ThenByDescending(t => t.RoleCa ?? -1)
            .ToList();

        // Several targets with the same role key collapse into one entry that keeps their maximum
        // value.
        var active = plan.Targets
            .Where(t => t.Active && t.Side == StaffSide.Internal)
            .Select(t => (t.RoleKey, Ca: Ca(t)))
            .Where(x => x.Ca is not null)
            .GroupBy(x => x.RoleKey)
            .ToDictionary(g => g.Key, g => g.Max(x => x.Ca!.Value));

        return new StaffTargetSummary(all, active);
    }
}
