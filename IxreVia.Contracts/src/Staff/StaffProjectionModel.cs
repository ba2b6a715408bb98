using System.Reflection;

namespace IxreVia.Contracts.Staff;

/// <summary>
/// Where a staff member stands a number of seasons from now: a copy of the
/// row with age, current ability and the attributes carried forward, and the
/// role CAs recomputed from the carried attributes with the game's weights.
/// </summary>
public static class StaffProjectionModel
{
    public const int SearchSeasons = 3;

    /// <summary>
    /// A null attribute entry reads as 0, but it is written only where the row already has that
    /// attribute.
    /// </summary>
    public sealed record Point(
        int Seasons,
        int? CurrentAbility,
        IReadOnlyList<double?> Attributes);

    /// <summary>
    /// The model at one point: `point.Attributes` carries the values in
    /// <see cref="Attributes"/> order, missing ones read as 0;
    /// `point.CurrentAbility` falls back to the row's own when absent.
    /// </summary>
    public static StaffRow At(StaffRow row, StaffGame game, Point point)
    {
        ArgumentNullException.ThrowIfNull(point);
        return At(row, game, point.Seasons, point.CurrentAbility ?? row?.CurrentAbility ?? 0,
            point.Attributes.Select(a => a ?? 0).ToArray());
    }

    /// <summary>
    /// The attribute values of a staff row, in <see cref="Attributes"/> order;
    /// missing values read as 0.
    /// </summary>
    public static double[] AttributeArray(StaffRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return Attributes
            .Select(a => StaffColumns.Value(row, a) is { } v ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : 0)
            .ToArray();
    }

    /// <summary>
    /// A copy of the row with every writable column carried across, age moved on
    /// by <paramref name="seasons"/>, current ability rounded, the attributes the
    /// row has set to the given values at 1 dp, every role CA recomputed, the best
    /// role and the staff's own job-role CA refreshed and the job-role rank cleared.
    /// </summary>
    public static StaffRow At(StaffRow row, StaffGame game, int seasons, double currentAbility,
        IReadOnlyList<double> attributes)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(attributes);
        var copy = new StaffRow();
        foreach (var p in Writable) p.SetValue(copy, p.GetValue(row));
        // Rounding away from zero turns 142.5 into 143, where the default to-even rounding would
        // give 142.
        copy.CurrentAbility = (int)Math.Round(currentAbility, MidpointRounding.AwayFromZero);
        copy.Age = row.Age + seasons;
        // Only attributes the row already has are written, so a missing input read as 0 never
        // fills an empty column. With a shorter list, the remaining attributes keep the row's
        // values. 12.34 is stored as 12.3.
        for (var i = 0; i < Attributes.Count && i < attributes.Count; i++)
            if (StaffColumns.Value(row, Attributes[i]) != null)
                ByName[Attributes[i]].SetValue(copy, Math.Round(attributes[i], 1));

        // Starting below any real CA lets the first role win. The strict > keeps the earlier role
        // in StaffRoles.All on a tie. Role CAs read from the copy, so this loop must follow the
        // attribute loop.
        StaffRole? bestRole = null;
        var bestCa = int.MinValue;
        foreach (var role in StaffRoles.All)
        {
            var roleCa = StaffRoleWeights.RoleCa(game, role.Key,
                column => StaffColumns.Value(copy, column) is { } v
                    ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)
                    : null);
            ByName[role.Column].SetValue(copy, roleCa);
            if (roleCa > bestCa) { bestCa = roleCa; bestRole = role; }
        }
        copy.BestRole = bestRole?.Label;
        copy.BestRoleCa = bestRole is null ? null : bestCa;
        var own = StaffRoles.ForJob(row.JobCode);
        copy.JobRoleCa = own is null ? null : (int?)StaffColumns.Value(copy, own.Column);
        copy.JobRoleRank = null;
        return copy;
    }

    /// <summary>The horizons, in seasons ahead.</summary>
    public static IReadOnlyList<int> Horizons { get; } = new[] { 1, 2, 3, 5 };

    /// <summary>The staff attributes the model carries, in order.</summary>
    public static IReadOnlyList<string> Attributes { get; } = new[]
    {
        "CoachingAttacking", "CoachingDefending", "CoachingFitness", "CoachingGoalkeeping",
        "CoachingPossession", "CoachingTactical", "CoachingTechnical", "CoachingSetPieces",
        "WorkingWithYoungsters", "Determination", "Authority", "PeopleManagement", "Motivating",
        "TacticalKnowledge", "JudgingPlayerAbility", "JudgingPlayerPotential", "JudgingPlayerData",
        "JudgingStaffAbility", "Negotiating", "Physiotherapy", "SportsScience",
    };

    /// <summary>
    /// Only public instance properties with a setter are carried into the copy. ByName is built
    /// from this array, so it must stay declared above ByName, as static fields initialise in
    /// textual order.
    /// </summary>
    private static readonly PropertyInfo[] Writable = typeof(StaffRow).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite).ToArray();

    private static readonly Dictionary<string, PropertyInfo> ByName = Writable.ToDictionary(p => p.Name, StringComparer.Ordinal);
}
