using IxreVia.Contracts.Staff;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
namespace IxreVia.ViewModels.Staff;

/// <summary>
/// A planned target together with the staff row it belongs to.
/// </summary>
/// <param name="RoleCa">The ability in the planned role, null when unknown.</param>
/// <param name="Rank">Place and number of peers, null when there is no rank.</param>
/// <param name="IsTop">Whether this entry is the best in its role.</param>
public sealed record StaffPlannerTargetView(
    StaffRow Row,
    StaffPlanTarget Target,
    int? RoleCa,
    (int Place, int Outof)? Rank,
    bool IsTop)
{
    /// <summary>The rank as "place of total" text, empty when there is no rank.</summary>
    public string RankText => Rank is var (place, outOf) ? $"{StaffPlannerRoleView.Ordinal(place)} of {outOf}" : "";
}
