/*
 * Holds fixed per-role weight tables for two games and turns a staff member's attribute values
 * into one role rating. RoleCa picks the FM27 tables when the game is Fm27 and the FM26 tables for
 * any other value. Through For and SquaresFor it reads a straight table (weight times value) and a
 * squares table (weight times value squared) for the role. The caller supplies the values through
 * a callback, so the tables hold only weights. The two totals are added, capped at 200 and rounded
 * to an int. All four tables are static readonly dictionaries built before any member uses them,
 * and nothing here changes them afterwards.
 */
namespace IxreVia.Contracts.Staff;

/// <summary>
/// Per-game role weighting tables: staff attribute -> weight for a role,
/// plus the squared term for a role, for FM26 and FM27.
/// </summary>
public static class StaffRoleWeights
{
    /// <summary>Straight weights for <paramref name="roleKey"/>; empty if unknown.</summary>
    public static IReadOnlyDictionary<string, double> For(StaffGame game, string roleKey) =>
        (game == StaffGame.Fm27 ? FM27 : FM26).TryGetValue(roleKey, out var w)
            ? w
            : new Dictionary<string, double>();

    /// <summary>Squared weights for <paramref name="roleKey"/>; empty if the role has no squared term.</summary>
    public static IReadOnlyDictionary<string, double> SquaresFor(StaffGame game, string roleKey) =>
        (game == StaffGame.Fm27 ? FM27Squares : FM26Squares).TryGetValue(roleKey, out var w)
            ? w
            : new Dictionary<string, double>();

    /// <summary>
    /// Computes role CA: weighted sum of the straight attributes plus the squared
    /// term, capped at 200 and rounded. <paramref name="attribute"/> maps an
    /// attribute key to its current value (null = unpopulated).
    /// </summary>
    public static int RoleCa(StaffGame game, string roleKey, Func<string, double?> attribute)
    {
        // The callback is checked before any table lookup, so a null callback throws
        // ArgumentNullException even for an unknown role. A null roleKey is not checked here; it
        // reaches Dictionary.TryGetValue inside For, which throws ArgumentNullException for a null
        // key. An unknown or differently cased roleKey does not throw. For example, "coach"
        // instead of "Coach" misses the default case-sensitive lookup, both tables come back
        // empty, both sums are zero and the method returns 0. A result of 0 can therefore mean an
        // unknown role or a known role whose attributes are all null or zero.
        ArgumentNullException.ThrowIfNull(attribute);
        // Each key in the role's straight table is passed to the callback once, and its value is
        // multiplied by the weight. A null value counts as 0, so an unpopulated attribute pulls
        // the rating down rather than being left out of the total. Attributes that are not in the
        // table are never requested. Sum over an empty table gives 0. Worked example: for FM26
        // Coach the seventeen straight weights add up to 7.41, so a staff member with every
        // attribute at 10 gets a straight total of 74.1.
        var straight = For(game, roleKey).Sum(w => w.Value * (attribute(w.Key) ?? 0));
        // The squared term queries the callback again, so a key that appears in both tables is
        // requested twice. For FM26 Coach, CoachingTechnical is requested once for its 0.38 weight
        // and once for its 0.04182 squared weight. The callback should return the same value on
        // both calls, or the two terms disagree. Null becomes 0 and Math.Pow(0, 2) is 0, so null
        // adds nothing. Only three roles have squared tables; every other role gets 0 here.
        // Continuing the example, the FM26 Coach squared weights add up to 0.3766, and at 10 each
        // value squared is 100, giving 37.66.
        var squared = SquaresFor(game, roleKey).Sum(q => q.Value * Math.Pow(attribute(q.Key) ?? 0, 2));
        // Continuing the example, 74.1 + 37.66 = 111.76, which rounds to 112. With every FM26
        // Coach attribute at 20, the totals are 148.2 + 150.64 = 298.84, which Math.Min caps to
        // 200. The cap applies only from above and no lower bound is applied, so negative
        // attribute values can make the straight total, and the result, negative. AwayFromZero
        // sends a total of exactly 150.5 to 151, where the default banker's rounding would give
        // 150. Because of the cap, the int cast never sees a value above 200.
        return (int)Math.Round(Math.Min(200, straight + squared), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// FM26 straight weights for nineteen roles, each mapping an attribute key to a weight that
    /// multiplies the raw attribute value. Role and attribute keys use the default case-sensitive
    /// ordinal comparer, so they must match the roleKey given to For and the names the callback
    /// understands exactly. These are indexer initializers, so a repeated key replaces the earlier
    /// entry instead of throwing, and a duplicated attribute silently keeps only its last weight.
    /// The order of entries does not change any sum. Example: FitnessCoach weights total 10.02, so
    /// every attribute at 20 gives 200.4, which is capped to 200.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> FM26 =
        new Dictionary<string, IReadOnlyDictionary<string, double>>
        {
            ["AssistantManager"] = new Dictionary<string, double>
            {
                ["Motivating"] = 1.6, ["Determination"] = 1.19, ["CoachingTactical"] = 0.9,
                ["TacticalKnowledge"] = 0.89, ["SportsScience"] = 0.52, ["PeopleManagement"] = 0.49,
                ["Negotiating"] = 0.47, ["JudgingStaffAbility"] = 0.39, ["CoachingTechnical"] = 0.35,
                ["CoachingSetPieces"] = 0.29, ["JudgingPlayerData"] = 0.26, ["Physiotherapy"] = 0.24,
                ["CoachingFitness"] = 0.18,
            },
            ["ChiefScout"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 2.36, ["TacticalKnowledge"] = 2.31, ["JudgingPlayerPotential"] = 2.04,
                ["Determination"] = 1.35, ["JudgingStaffAbility"] = 1.0, ["Negotiating"] = 0.58,
                ["JudgingPlayerData"] = 0.24, ["SportsScience"] = 0.24, ["CoachingSetPieces"] = 0.1,
                ["CoachingGoalkeeping"] = 0.09, ["WorkingWithYoungsters"] = 0.08, ["Authority"] = 0.05,
                ["CoachingAttacking"] = 0.02, ["CoachingFitness"] = 0.02, ["CoachingTechnical"] = 0.02,
                ["CoachingDefending"] = 0.01,
            },
            ["Coach"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.48, ["JudgingPlayerPotential"] = 0.87, ["CoachingFitness"] = 0.59,
                ["Motivating"] = 0.58, ["TacticalKnowledge"] = 0.58, ["CoachingPossession"] = 0.56,
                ["PeopleManagement"] = 0.52, ["Negotiating"] = 0.44, ["CoachingTechnical"] = 0.38,
                ["CoachingTactical"] = 0.36, ["JudgingStaffAbility"] = 0.34, ["CoachingDefending"] = 0.19,
                ["CoachingGoalkeeping"] = 0.14, ["CoachingSetPieces"] = 0.14, ["Determination"] = 0.12,
                ["SportsScience"] = 0.09, ["Physiotherapy"] = 0.03,
            },
            ["DirectorOfFootball"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.71, ["JudgingPlayerPotential"] = 1.6, ["Negotiating"] = 1.58,
                ["PeopleManagement"] = 1.57, ["JudgingStaffAbility"] = 1.56, ["Motivating"] = 0.8,
                ["Determination"] = 0.66, ["TacticalKnowledge"] = 0.46, ["JudgingPlayerData"] = 0.04,
                ["CoachingAttacking"] = 0.03, ["CoachingDefending"] = 0.03, ["CoachingFitness"] = 0.03,
                ["CoachingTechnical"] = 0.03, ["Physiotherapy"] = 0.01,
            },
            ["FitnessCoach"] = new Dictionary<string, double>
            {
                ["CoachingFitness"] = 3.65, ["Motivating"] = 2.76, ["PeopleManagement"] = 1.82,
                ["Determination"] = 1.74, ["JudgingPlayerAbility"] = 0.02, ["CoachingSetPieces"] = 0.01,
                ["TacticalKnowledge"] = 0.01, ["JudgingPlayerData"] = 0.01,
            },
            ["GoalkeepingCoach"] = new Dictionary<string, double>
            {
                ["CoachingGoalkeeping"] = 2.12, ["JudgingPlayerAbility"] = 1.22, ["PeopleManagement"] = 1.19,
                ["CoachingPossession"] = 1.16, ["Motivating"] = 1.15, ["JudgingPlayerPotential"] = 1.13,
                ["TacticalKnowledge"] = 0.91, ["Determination"] = 0.79, ["JudgingPlayerData"] = 0.39,
                ["SportsScience"] = 0.24, ["JudgingStaffAbility"] = 0.23, ["Physiotherapy"] = 0.2,
                ["CoachingAttacking"] = 0.18, ["CoachingFitness"] = 0.14, ["CoachingDefending"] = 0.12,
                ["CoachingTechnical"] = 0.11,
            },
            ["HeadOfPerformanceAnalysis"] = new Dictionary<string, double>
            {
                ["JudgingPlayerData"] = 3.43, ["JudgingPlayerAbility"] = 2.55, ["Determination"] = 1.84,
                ["TacticalKnowledge"] = 1.76, ["SportsScience"] = 0.62, ["CoachingFitness"] = 0.2,
                ["CoachingPossession"] = 0.13, ["Motivating"] = 0.1, ["PeopleManagement"] = 0.04,
                ["JudgingStaffAbility"] = 0.03, ["CoachingTechnical"] = 0.02, ["JudgingPlayerPotential"] = 0.02,
                ["Authority"] = 0.01,
            },
            ["HeadOfPlayerDevelopment"] = new Dictionary<string, double>
            {
                ["JudgingPlayerPotential"] = 2.14, ["PeopleManagement"] = 2.12, ["JudgingPlayerAbility"] = 2.08,
                ["Motivating"] = 1.57, ["TacticalKnowledge"] = 1.07, ["Determination"] = 0.96,
                ["CoachingDefending"] = 0.02, ["CoachingFitness"] = 0.02, ["CoachingPossession"] = 0.02,
                ["JudgingPlayerData"] = 0.02, ["CoachingAttacking"] = 0.01, ["CoachingTechnical"] = 0.01,
                ["CoachingSetPieces"] = 0.01, ["JudgingStaffAbility"] = 0.01,
            },
            ["HeadOfSportsScience"] = new Dictionary<string, double>
            {
                ["SportsScience"] = 2.3, ["Determination"] = 1.66, ["Motivating"] = 1.59, ["CoachingFitness"] = 1.58,
                ["PeopleManagement"] = 1.34, ["Physiotherapy"] = 1.23, ["JudgingPlayerAbility"] = 0.12,
                ["CoachingTechnical"] = 0.1, ["JudgingPlayerData"] = 0.1, ["WorkingWithYoungsters"] = 0.07,
                ["Authority"] = 0.06, ["CoachingPossession"] = 0.05, ["TacticalKnowledge"] = 0.05,
                ["Negotiating"] = 0.04, ["JudgingPlayerPotential"] = 0.03, ["JudgingStaffAbility"] = 0.03,
                ["CoachingTactical"] = 0.02,
            },
            ["HeadOfYouthDevelopment"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.47, ["JudgingPlayerPotential"] = 1.32, ["JudgingStaffAbility"] = 1.04,
                ["PeopleManagement"] = 0.67, ["Motivating"] = 0.67, ["Negotiating"] = 0.65,
                ["CoachingDefending"] = 0.57, ["Determination"] = 0.57, ["CoachingTechnical"] = 0.55,
                ["CoachingPossession"] = 0.54, ["TacticalKnowledge"] = 0.54, ["CoachingAttacking"] = 0.53,
                ["CoachingTactical"] = 0.51, ["CoachingFitness"] = 0.39, ["SportsScience"] = 0.08,
                ["JudgingPlayerData"] = 0.07, ["Physiotherapy"] = 0.05, ["CoachingGoalkeeping"] = 0.02,
                ["CoachingSetPieces"] = 0.01,
            },
            ["HeadPhysio"] = new Dictionary<string, double>
            {
                ["Physiotherapy"] = 2.61, ["PeopleManagement"] = 1.38, ["Motivating"] = 1.35, ["SportsScience"] = 1.32,
                ["JudgingStaffAbility"] = 1.31, ["Determination"] = 1.3, ["Negotiating"] = 0.65, ["CoachingFitness"] = 0.08,
                ["CoachingTechnical"] = 0.05, ["CoachingDefending"] = 0.04, ["CoachingSetPieces"] = 0.04,
            },
            ["Manager"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.34, ["JudgingPlayerPotential"] = 1.02, ["CoachingTactical"] = 0.77,
                ["CoachingPossession"] = 0.67, ["Negotiating"] = 0.61, ["TacticalKnowledge"] = 0.54,
                ["CoachingAttacking"] = 0.47, ["CoachingTechnical"] = 0.47, ["JudgingStaffAbility"] = 0.45,
                ["Motivating"] = 0.42, ["CoachingDefending"] = 0.36, ["CoachingFitness"] = 0.16, ["JudgingPlayerData"] = 0.16,
                ["PeopleManagement"] = 0.14, ["CoachingSetPieces"] = 0.12, ["SportsScience"] = 0.12, ["Physiotherapy"] = 0.07,
            },
            ["PerformanceAnalyst"] = new Dictionary<string, double>
            {
                ["JudgingPlayerData"] = 3.6, ["JudgingPlayerAbility"] = 2.71, ["TacticalKnowledge"] = 1.8,
                ["Determination"] = 1.69, ["SportsScience"] = 0.14, ["CoachingFitness"] = 0.13, ["Physiotherapy"] = 0.13,
                ["Motivating"] = 0.05, ["PeopleManagement"] = 0.04, ["CoachingAttacking"] = 0.03, ["CoachingDefending"] = 0.02,
                ["CoachingPossession"] = 0.02, ["CoachingTechnical"] = 0.01, ["JudgingStaffAbility"] = 0.01,
            },
            ["Physio"] = new Dictionary<string, double>
            {
                ["Physiotherapy"] = 2.55, ["Motivating"] = 1.37, ["PeopleManagement"] = 1.36, ["JudgingStaffAbility"] = 1.3,
                ["SportsScience"] = 1.29, ["Determination"] = 1.25, ["Negotiating"] = 0.66, ["CoachingFitness"] = 0.24,
                ["CoachingSetPieces"] = 0.11, ["CoachingAttacking"] = 0.1, ["CoachingTechnical"] = 0.06,
                ["CoachingTactical"] = 0.02, ["JudgingPlayerData"] = 0.02, ["CoachingGoalkeeping"] = 0.01,
                ["TacticalKnowledge"] = 0.01, ["JudgingPlayerAbility"] = 0.01,
            },
            ["RecruitmentAnalyst"] = new Dictionary<string, double>
            {
                ["JudgingPlayerData"] = 3.64, ["JudgingPlayerAbility"] = 2.74, ["TacticalKnowledge"] = 1.77,
                ["Determination"] = 1.66, ["SportsScience"] = 0.12, ["Physiotherapy"] = 0.08, ["CoachingPossession"] = 0.07,
                ["CoachingDefending"] = 0.04, ["CoachingFitness"] = 0.04, ["CoachingAttacking"] = 0.03, ["Motivating"] = 0.03,
                ["JudgingStaffAbility"] = 0.03, ["CoachingTechnical"] = 0.02, ["PeopleManagement"] = 0.02,
                ["CoachingSetPieces"] = 0.01,
            },
            ["Scout"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 2.41, ["TacticalKnowledge"] = 2.37, ["JudgingPlayerPotential"] = 2.17,
                ["Determination"] = 1.11, ["JudgingStaffAbility"] = 1.08, ["Negotiating"] = 0.55, ["JudgingPlayerData"] = 0.17,
                ["Physiotherapy"] = 0.17, ["CoachingFitness"] = 0.13, ["SportsScience"] = 0.13, ["CoachingSetPieces"] = 0.07,
                ["CoachingGoalkeeping"] = 0.06, ["CoachingDefending"] = 0.04, ["PeopleManagement"] = 0.04, ["Motivating"] = 0.04,
                ["CoachingPossession"] = 0.03, ["CoachingAttacking"] = 0.01, ["CoachingTechnical"] = 0.01,
            },
            ["SetPieceCoach"] = new Dictionary<string, double>
            {
                ["CoachingSetPieces"] = 3.33, ["Motivating"] = 1.7, ["CoachingTactical"] = 1.61, ["Determination"] = 1.6,
                ["PeopleManagement"] = 0.84, ["CoachingTechnical"] = 0.82, ["CoachingGoalkeeping"] = 0.13,
                ["TacticalKnowledge"] = 0.05, ["JudgingPlayerAbility"] = 0.04, ["Physiotherapy"] = 0.04,
                ["CoachingPossession"] = 0.02, ["CoachingFitness"] = 0.01,
            },
            ["SportsScientist"] = new Dictionary<string, double>
            {
                ["SportsScience"] = 2.46, ["CoachingFitness"] = 1.67, ["Motivating"] = 1.58, ["PeopleManagement"] = 1.49,
                ["Determination"] = 1.37, ["Physiotherapy"] = 1.32, ["JudgingPlayerData"] = 0.16, ["JudgingPlayerAbility"] = 0.12,
                ["TacticalKnowledge"] = 0.1, ["CoachingGoalkeeping"] = 0.09, ["JudgingStaffAbility"] = 0.03,
            },
            ["TechnicalDirector"] = new Dictionary<string, double>
            {
                ["Negotiating"] = 1.29, ["JudgingPlayerAbility"] = 1.27, ["JudgingPlayerPotential"] = 1.24,
                ["JudgingStaffAbility"] = 1.04, ["PeopleManagement"] = 0.8, ["CoachingAttacking"] = 0.55,
                ["CoachingPossession"] = 0.53, ["CoachingDefending"] = 0.52, ["Motivating"] = 0.52, ["CoachingTactical"] = 0.51,
                ["CoachingTechnical"] = 0.46, ["Determination"] = 0.45, ["TacticalKnowledge"] = 0.4, ["JudgingPlayerData"] = 0.31,
                ["CoachingFitness"] = 0.25, ["Physiotherapy"] = 0.21, ["CoachingSetPieces"] = 0.08, ["CoachingGoalkeeping"] = 0.03,
            },
        };

    /// <summary>
    /// FM26 squared weights exist only for AssistantManager, Coach and Manager, so SquaresFor
    /// returns an empty table for the other sixteen roles and they get no squared term. The weights
    /// are small because they multiply the value squared. Coach's CoachingAttacking, at 0.06714, is
    /// absent from the FM26 Coach straight table, so it counts only through its square. At 10 it
    /// adds 6.714 and at 20 it adds 26.856, so doubling the value quadruples its share and rewards
    /// high values. Adding a role here gives it a squared term without any change to its straight
    /// table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> FM26Squares =
        new Dictionary<string, IReadOnlyDictionary<string, double>>
        {
            ["AssistantManager"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 0.07716, ["JudgingPlayerPotential"] = 0.04988, ["PeopleManagement"] = 0.03889,
                ["CoachingDefending"] = 0.03436, ["CoachingAttacking"] = 0.03377, ["CoachingPossession"] = 0.03246,
                ["CoachingTechnical"] = 0.02298, ["CoachingFitness"] = 0.00856, ["TacticalKnowledge"] = 0.00665,
            },
            ["Coach"] = new Dictionary<string, double>
            {
                ["CoachingAttacking"] = 0.06714, ["CoachingDefending"] = 0.05479, ["CoachingTechnical"] = 0.04182,
                ["CoachingTactical"] = 0.04056, ["Physiotherapy"] = 0.03192, ["CoachingPossession"] = 0.02995,
                ["Determination"] = 0.02854, ["JudgingPlayerData"] = 0.02528, ["SportsScience"] = 0.02359,
                ["Motivating"] = 0.01113, ["JudgingPlayerAbility"] = 0.01086, ["JudgingPlayerPotential"] = 0.00702,
                ["CoachingFitness"] = 0.004,
            },
            ["Manager"] = new Dictionary<string, double>
            {
                ["PeopleManagement"] = 0.03408, ["CoachingDefending"] = 0.03077, ["CoachingTechnical"] = 0.02876,
                ["Determination"] = 0.02609, ["Motivating"] = 0.02381, ["TacticalKnowledge"] = 0.02373,
                ["CoachingAttacking"] = 0.02065, ["CoachingPossession"] = 0.01597, ["JudgingStaffAbility"] = 0.0157,
                ["Negotiating"] = 0.01303, ["CoachingTactical"] = 0.01171, ["Physiotherapy"] = 0.00642,
                ["CoachingGoalkeeping"] = 0.00415, ["JudgingPlayerData"] = 0.00219,
            },
        };

    /// <summary>
    /// FM27 straight weights for the same nineteen role keys as FM26, but with different attribute
    /// sets and weights per role. For example, FM27 Coach has no CoachingPossession entry, while
    /// FM26 Coach weights it at 0.56, so that attribute adds nothing to an FM27 Coach's straight
    /// total. This table is read only when the game is Fm27. Because the total is linear in each
    /// weight, raising one weight by 0.1 adds 0.1 times that attribute's value before rounding. At
    /// a value of 15 that is 1.5, unless the 200 cap already applies.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> FM27 =
        new Dictionary<string, IReadOnlyDictionary<string, double>>
        {
            ["AssistantManager"] = new Dictionary<string, double>
            {
                ["Motivating"] = 1.56, ["PeopleManagement"] = 0.92, ["CoachingTactical"] = 0.84, ["Determination"] = 0.72,
                ["CoachingTechnical"] = 0.68, ["JudgingPlayerAbility"] = 0.52, ["Negotiating"] = 0.47, ["JudgingStaffAbility"] = 0.41,
                ["JudgingPlayerData"] = 0.32, ["CoachingSetPieces"] = 0.29, ["CoachingPossession"] = 0.25, ["SportsScience"] = 0.25,
                ["CoachingFitness"] = 0.15, ["Physiotherapy"] = 0.12, ["Authority"] = 0.01,
            },
            ["ChiefScout"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 2.85, ["TacticalKnowledge"] = 2.38, ["JudgingPlayerPotential"] = 1.39,
                ["Determination"] = 0.94, ["JudgingPlayerData"] = 0.93, ["JudgingStaffAbility"] = 0.83, ["SportsScience"] = 0.77,
                ["Physiotherapy"] = 0.52, ["Negotiating"] = 0.47, ["CoachingDefending"] = 0.12, ["CoachingSetPieces"] = 0.11,
                ["WorkingWithYoungsters"] = 0.11, ["CoachingGoalkeeping"] = 0.09, ["CoachingPossession"] = 0.09,
                ["Authority"] = 0.07, ["CoachingTechnical"] = 0.04, ["CoachingFitness"] = 0.03, ["CoachingAttacking"] = 0.02,
            },
            ["Coach"] = new Dictionary<string, double>
            {
                ["JudgingPlayerPotential"] = 1.21, ["JudgingPlayerAbility"] = 0.9, ["Motivating"] = 0.85,
                ["CoachingFitness"] = 0.79, ["TacticalKnowledge"] = 0.52, ["PeopleManagement"] = 0.5, ["Negotiating"] = 0.46,
                ["Determination"] = 0.4, ["JudgingStaffAbility"] = 0.39, ["CoachingTactical"] = 0.25, ["SportsScience"] = 0.21,
                ["JudgingPlayerData"] = 0.18, ["Physiotherapy"] = 0.13, ["CoachingSetPieces"] = 0.09, ["CoachingGoalkeeping"] = 0.04,
            },
            ["DirectorOfFootball"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.71, ["JudgingPlayerPotential"] = 1.58, ["JudgingStaffAbility"] = 1.55,
                ["PeopleManagement"] = 1.52, ["Negotiating"] = 1.5, ["Determination"] = 0.84, ["Motivating"] = 0.78,
                ["TacticalKnowledge"] = 0.48, ["JudgingPlayerData"] = 0.1, ["CoachingSetPieces"] = 0.09, ["CoachingGoalkeeping"] = 0.04,
                ["Physiotherapy"] = 0.04, ["WorkingWithYoungsters"] = 0.01, ["Authority"] = 0.01, ["SportsScience"] = 0.01,
            },
            ["FitnessCoach"] = new Dictionary<string, double>
            {
                ["CoachingFitness"] = 3.61, ["Motivating"] = 2.73, ["Determination"] = 1.82, ["PeopleManagement"] = 1.81,
                ["Physiotherapy"] = 0.03, ["CoachingSetPieces"] = 0.02, ["JudgingPlayerData"] = 0.02, ["CoachingTactical"] = 0.01,
                ["JudgingPlayerAbility"] = 0.01,
            },
            ["GoalkeepingCoach"] = new Dictionary<string, double>
            {
                ["CoachingGoalkeeping"] = 1.89, ["PeopleManagement"] = 1.18, ["Motivating"] = 1.15, ["JudgingPlayerAbility"] = 1.14,
                ["Determination"] = 1.13, ["JudgingPlayerPotential"] = 1.04, ["CoachingPossession"] = 1.02, ["TacticalKnowledge"] = 0.8,
                ["CoachingFitness"] = 0.38, ["JudgingPlayerData"] = 0.35, ["SportsScience"] = 0.33, ["Physiotherapy"] = 0.3,
                ["CoachingDefending"] = 0.2, ["CoachingAttacking"] = 0.18, ["JudgingStaffAbility"] = 0.14, ["CoachingSetPieces"] = 0.12,
                ["CoachingTechnical"] = 0.11,
            },
            ["HeadOfPerformanceAnalysis"] = new Dictionary<string, double>
            {
                ["JudgingPlayerData"] = 3.56, ["JudgingPlayerAbility"] = 2.48, ["Determination"] = 1.78,
                ["TacticalKnowledge"] = 1.59, ["CoachingFitness"] = 0.58, ["Motivating"] = 0.16, ["PeopleManagement"] = 0.14,
                ["CoachingPossession"] = 0.11, ["WorkingWithYoungsters"] = 0.05, ["Authority"] = 0.02, ["JudgingStaffAbility"] = 0.02,
            },
            ["HeadOfPlayerDevelopment"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 2.33, ["PeopleManagement"] = 1.94, ["JudgingPlayerPotential"] = 1.86,
                ["Motivating"] = 1.45, ["TacticalKnowledge"] = 1.23, ["Determination"] = 1.05, ["JudgingPlayerData"] = 0.19,
                ["CoachingSetPieces"] = 0.09, ["CoachingTechnical"] = 0.03, ["WorkingWithYoungsters"] = 0.03, ["SportsScience"] = 0.03,
            },
            ["HeadOfSportsScience"] = new Dictionary<string, double>
            {
                ["SportsScience"] = 2.32, ["Determination"] = 1.53, ["Motivating"] = 1.53, ["CoachingFitness"] = 1.48,
                ["PeopleManagement"] = 1.35, ["Physiotherapy"] = 1.32, ["TacticalKnowledge"] = 0.29, ["CoachingTactical"] = 0.14,
                ["JudgingPlayerPotential"] = 0.12, ["JudgingPlayerData"] = 0.12, ["WorkingWithYoungsters"] = 0.1,
                ["JudgingStaffAbility"] = 0.09, ["JudgingPlayerAbility"] = 0.06, ["CoachingDefending"] = 0.05,
                ["Authority"] = 0.04, ["Negotiating"] = 0.04,
            },
            ["HeadOfYouthDevelopment"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.43, ["JudgingPlayerPotential"] = 1.28, ["JudgingStaffAbility"] = 0.99,
                ["Determination"] = 0.67, ["Negotiating"] = 0.67, ["Motivating"] = 0.65, ["CoachingDefending"] = 0.63,
                ["CoachingAttacking"] = 0.61, ["PeopleManagement"] = 0.61, ["CoachingTactical"] = 0.53,
                ["CoachingTechnical"] = 0.52, ["CoachingPossession"] = 0.49, ["TacticalKnowledge"] = 0.46,
                ["CoachingFitness"] = 0.35, ["JudgingPlayerData"] = 0.19, ["CoachingSetPieces"] = 0.11,
                ["CoachingGoalkeeping"] = 0.07, ["WorkingWithYoungsters"] = 0.03, ["Authority"] = 0.02,
            },
            ["HeadPhysio"] = new Dictionary<string, double>
            {
                ["Physiotherapy"] = 2.48, ["PeopleManagement"] = 1.42, ["Motivating"] = 1.41, ["Determination"] = 1.32,
                ["SportsScience"] = 1.32, ["JudgingStaffAbility"] = 1.23, ["Negotiating"] = 0.64, ["CoachingFitness"] = 0.16,
                ["CoachingAttacking"] = 0.11, ["CoachingSetPieces"] = 0.11, ["CoachingTechnical"] = 0.05,
                ["JudgingPlayerPotential"] = 0.05, ["JudgingPlayerData"] = 0.04, ["CoachingGoalkeeping"] = 0.03,
            },
            ["Manager"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.24, ["JudgingPlayerPotential"] = 1.04, ["CoachingTactical"] = 1.03,
                ["TacticalKnowledge"] = 0.51, ["CoachingPossession"] = 0.42, ["JudgingStaffAbility"] = 0.36,
                ["CoachingAttacking"] = 0.35, ["Determination"] = 0.33, ["Negotiating"] = 0.32, ["CoachingFitness"] = 0.3,
                ["SportsScience"] = 0.29, ["CoachingDefending"] = 0.28, ["PeopleManagement"] = 0.27, ["Motivating"] = 0.27,
                ["JudgingPlayerData"] = 0.22, ["CoachingSetPieces"] = 0.16, ["Physiotherapy"] = 0.12,
                ["CoachingTechnical"] = 0.04,
            },
            ["PerformanceAnalyst"] = new Dictionary<string, double>
            {
                ["JudgingPlayerData"] = 3.53, ["JudgingPlayerAbility"] = 2.7, ["Determination"] = 1.81,
                ["TacticalKnowledge"] = 1.77, ["CoachingFitness"] = 0.12, ["Physiotherapy"] = 0.12, ["Motivating"] = 0.05,
                ["CoachingDefending"] = 0.04, ["CoachingAttacking"] = 0.03, ["CoachingTactical"] = 0.03,
                ["CoachingTechnical"] = 0.03, ["PeopleManagement"] = 0.02, ["SportsScience"] = 0.02,
            },
            ["Physio"] = new Dictionary<string, double>
            {
                ["Physiotherapy"] = 2.54, ["Determination"] = 1.38, ["Motivating"] = 1.35, ["PeopleManagement"] = 1.34,
                ["SportsScience"] = 1.3, ["JudgingStaffAbility"] = 1.28, ["Negotiating"] = 0.67, ["CoachingFitness"] = 0.16,
                ["CoachingTechnical"] = 0.09, ["CoachingAttacking"] = 0.04, ["CoachingDefending"] = 0.04, ["CoachingPossession"] = 0.04,
                ["JudgingPlayerData"] = 0.03, ["CoachingTactical"] = 0.02, ["Authority"] = 0.01, ["TacticalKnowledge"] = 0.01,
            },
            ["RecruitmentAnalyst"] = new Dictionary<string, double>
            {
                ["JudgingPlayerData"] = 3.42, ["JudgingPlayerAbility"] = 2.76, ["Determination"] = 1.79,
                ["TacticalKnowledge"] = 1.74, ["CoachingFitness"] = 0.22, ["Motivating"] = 0.09, ["CoachingDefending"] = 0.06,
                ["CoachingTactical"] = 0.05, ["CoachingTechnical"] = 0.05, ["CoachingAttacking"] = 0.04, ["CoachingSetPieces"] = 0.03,
                ["SportsScience"] = 0.03, ["JudgingStaffAbility"] = 0.02, ["Negotiating"] = 0.02,
            },
            ["Scout"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 2.7, ["TacticalKnowledge"] = 2.4, ["JudgingPlayerPotential"] = 1.66,
                ["Determination"] = 0.97, ["JudgingStaffAbility"] = 0.91, ["SportsScience"] = 0.73, ["JudgingPlayerData"] = 0.66,
                ["Negotiating"] = 0.52, ["Physiotherapy"] = 0.22, ["CoachingFitness"] = 0.16, ["CoachingAttacking"] = 0.11,
                ["CoachingSetPieces"] = 0.11, ["CoachingGoalkeeping"] = 0.1, ["Authority"] = 0.08, ["WorkingWithYoungsters"] = 0.07,
                ["CoachingDefending"] = 0.04, ["CoachingPossession"] = 0.02,
            },
            ["SetPieceCoach"] = new Dictionary<string, double>
            {
                ["CoachingSetPieces"] = 3.11, ["Motivating"] = 1.72, ["Determination"] = 1.65, ["CoachingTactical"] = 1.57,
                ["CoachingTechnical"] = 0.82, ["PeopleManagement"] = 0.69, ["JudgingPlayerAbility"] = 0.49, ["Physiotherapy"] = 0.36,
                ["SportsScience"] = 0.19, ["CoachingGoalkeeping"] = 0.1, ["CoachingFitness"] = 0.08, ["TacticalKnowledge"] = 0.08,
                ["JudgingPlayerData"] = 0.04, ["Authority"] = 0.02,
            },
            ["SportsScientist"] = new Dictionary<string, double>
            {
                ["SportsScience"] = 2.42, ["CoachingFitness"] = 1.49, ["Determination"] = 1.47, ["Motivating"] = 1.43,
                ["PeopleManagement"] = 1.3, ["Physiotherapy"] = 1.28, ["JudgingPlayerData"] = 0.35, ["JudgingPlayerAbility"] = 0.26,
                ["TacticalKnowledge"] = 0.23, ["CoachingPossession"] = 0.19, ["Authority"] = 0.08, ["JudgingStaffAbility"] = 0.08,
                ["CoachingGoalkeeping"] = 0.06, ["CoachingTechnical"] = 0.05, ["WorkingWithYoungsters"] = 0.05, ["CoachingSetPieces"] = 0.02,
            },
            ["TechnicalDirector"] = new Dictionary<string, double>
            {
                ["JudgingPlayerAbility"] = 1.13, ["JudgingStaffAbility"] = 1.1, ["JudgingPlayerPotential"] = 1.02,
                ["Negotiating"] = 0.95, ["PeopleManagement"] = 0.89, ["Determination"] = 0.7, ["SportsScience"] = 0.66,
                ["CoachingPossession"] = 0.59, ["CoachingTechnical"] = 0.54, ["TacticalKnowledge"] = 0.51, ["Motivating"] = 0.5,
                ["CoachingAttacking"] = 0.49, ["CoachingDefending"] = 0.48, ["CoachingFitness"] = 0.35, ["CoachingTactical"] = 0.35,
                ["JudgingPlayerData"] = 0.3, ["Physiotherapy"] = 0.24, ["CoachingSetPieces"] = 0.17, ["CoachingGoalkeeping"] = 0.08,
            },
        };

    /// <summary>
    /// FM27 squared weights cover the same three roles as FM26Squares: AssistantManager, Coach and
    /// Manager. All other FM27 roles get a squared term of 0. FM27 Coach's CoachingTechnical, at
    /// 0.06731, has no straight weight in the FM27 Coach table, so it enters only as a square. At a
    /// value of 15 it adds 0.06731 × 225 = 15.14475 before rounding. As in the other tables, a
    /// misspelled attribute key is requested from the callback under that spelling, and a null
    /// answer counts as 0 without any error.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> FM27Squares =
        new Dictionary<string, IReadOnlyDictionary<string, double>>
        {
            ["AssistantManager"] = new Dictionary<string, double>
            {
                ["JudgingPlayerPotential"] = 0.0523, ["TacticalKnowledge"] = 0.05168, ["JudgingPlayerAbility"] = 0.05061,
                ["CoachingDefending"] = 0.03635, ["CoachingAttacking"] = 0.03512, ["PeopleManagement"] = 0.02586,
                ["CoachingPossession"] = 0.02349, ["CoachingFitness"] = 0.01994, ["Determination"] = 0.01279,
                ["CoachingTechnical"] = 0.00638, ["CoachingGoalkeeping"] = 0.00452,
            },
            ["Coach"] = new Dictionary<string, double>
            {
                ["CoachingTechnical"] = 0.06731, ["CoachingAttacking"] = 0.06489, ["CoachingDefending"] = 0.06277,
                ["CoachingPossession"] = 0.05733, ["CoachingTactical"] = 0.05445, ["JudgingPlayerAbility"] = 0.03547,
                ["Physiotherapy"] = 0.02781, ["CoachingGoalkeeping"] = 0.01997, ["Determination"] = 0.01843,
                ["SportsScience"] = 0.01168, ["JudgingPlayerData"] = 0.00314, ["CoachingFitness"] = 0.00128,
            },
            ["Manager"] = new Dictionary<string, double>
            {
                ["CoachingTechnical"] = 0.05543, ["CoachingDefending"] = 0.03709, ["CoachingAttacking"] = 0.03023,
                ["PeopleManagement"] = 0.02922, ["Negotiating"] = 0.02882, ["Motivating"] = 0.02768, ["CoachingPossession"] = 0.02754,
                ["TacticalKnowledge"] = 0.02169, ["Determination"] = 0.01899, ["JudgingStaffAbility"] = 0.01532,
                ["Physiotherapy"] = 0.01484, ["CoachingGoalkeeping"] = 0.00733, ["CoachingTactical"] = 0.00146,
            },
        };
}
