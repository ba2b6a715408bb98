/*
 * Holds one backroom staff member as a flat, mutable set of nullable properties, so any column the
 * source lacks stays null rather than taking a default. Besides the stored values, the class
 * carries two static name lists. ProjectedColumns holds the two projection names. DerivedColumns
 * is gathered from the role column names in StaffRoles.All, a set of fixed derived names,
 * training-star names built from StaffTrainingStars.Areas, and the projected names. The
 * CoachingAverage getter is computed on each read from six of the coaching attributes rather than
 * stored, so it always reflects what those properties hold at that moment.
 */
using System.Linq;

namespace IxreVia.Contracts.Staff;

/// <summary>
/// One backroom member, flattened to the columns the table needs.
/// </summary>
public sealed class StaffRow
{
    // ---- Identity ----
    public long StaffId { get; set; }
    public string? Name { get; set; }
    public string? FirstName { get; set; }
    public string? Surname { get; set; }
    public string? CommonName { get; set; }
    public string? DateOfBirth { get; set; }
    public int? Age { get; set; }
    public int? NationId { get; set; }
    public string? NationName { get; set; }

    // ---- Club ----
    public long? ClubId { get; set; }
    public string? ClubName { get; set; }

    public int? EmployerNationId { get; set; }

    public long? TeamCode { get; set; }

    // ---- Job ----
    public int? JobCode { get; set; }
    public string? Job { get; set; }
    public int? JobTitleCode { get; set; }
    public string? CoachingSpecialism { get; set; }
    public string? PreferredJob { get; set; }
    public int? PreferredJobCode { get; set; }

    // ---- Contract and employment ----
    /// <summary>Gross weekly wage in pounds.</summary>
    public long? WageGbpPerWeek { get; set; }
    /// <summary>Contract start, ISO date.</summary>
    public string? ContractStartDate { get; set; }
    /// <summary>Contract expiry, ISO date.</summary>
    public string? ContractExpiryDate { get; set; }
    /// <summary>Date joined, ISO date.</summary>
    public string? ContractJoinedDate { get; set; }
    public string? UnemployedSinceDate { get; set; }
    public int? IsRetiring { get; set; }
    public string? JobPreferences { get; set; }

    // ---- Current ability ----
    public int? FootballGame { get; set; }
    public long? PlayerUid { get; set; }
    public long? PlayerClubId { get; set; }
    public int? CurrentAbility { get; set; }
    public int? PotentialAbility { get; set; }
    public int? PotentialAbilityMin { get; set; }
    public int? PotentialAbilityMax { get; set; }
    public int? PotentialAbilityIsRange { get; set; }
    public int? HomeReputation { get; set; }
    public int? CurrentReputation { get; set; }
    public int? WorldReputation { get; set; }

    // ---- Attributes ----
    public double? CoachingAttacking { get; set; }
    /// <summary>
    /// Only Attacking, Defending, Fitness, Possession, Tactical and Technical feed CoachingAverage.
    /// The goalkeeping, set-piece and two Gk columns are left out of that mean, so adding a
    /// coaching column here does not change the average unless it is also added to the getter's
    /// array.
    /// </summary>
    public double? CoachingDefending { get; set; }
    public double? CoachingFitness { get; set; }
    public double? CoachingGoalkeeping { get; set; }
    public double? CoachingPossession { get; set; }
    public double? CoachingTactical { get; set; }
    public double? CoachingTechnical { get; set; }
    public double? CoachingSetPieces { get; set; }
    public double? CoachingGkHandling { get; set; }
    public double? CoachingGkDistribution { get; set; }

    public double? WorkingWithYoungsters { get; set; }
    public double? Determination { get; set; }
    public double? Authority { get; set; }
    public double? PeopleManagement { get; set; }
    public double? Motivating { get; set; }
    public double? MindGames { get; set; }
    public double? TacticalKnowledge { get; set; }
    public double? JudgingPlayerAbility { get; set; }
    public double? JudgingPlayerPotential { get; set; }
    public double? JudgingPlayerData { get; set; }
    public double? JudgingStaffAbility { get; set; }
    public double? Negotiating { get; set; }
    public double? Physiotherapy { get; set; }
    public double? SportsScience { get; set; }
    public double? BuyingPlayers { get; set; }
    public double? HardnessOfTraining { get; set; }
    public double? SquadRotation { get; set; }
    public double? Versatility { get; set; }
    public double? Eccentricity { get; set; }

    public double? StyleAttacking { get; set; }
    public double? StyleDepth { get; set; }
    public double? StyleDirectness { get; set; }
    public double? StyleFlexibility { get; set; }
    public double? StyleLineOfEngagement { get; set; }
    public double? StylePhysicality { get; set; }
    public double? StyleTempo { get; set; }
    public double? StyleWidth { get; set; }

    public double? Business { get; set; }
    public double? Interference { get; set; }
    public double? Patience { get; set; }
    public double? Resources { get; set; }

    // ---- Status enums ----
    public int? Adaptability { get; set; }
    public int? Ambition { get; set; }
    public int? Loyalty { get; set; }
    public int? Pressure { get; set; }
    public int? Professionalism { get; set; }
    public int? Sportsmanship { get; set; }
    public int? Temperament { get; set; }
    public int? Controversy { get; set; }

    // ---- Preferred formation ----
    public int? PreferredFormation { get; set; }
    public int? SecondFormation { get; set; }
    public int? DefensiveFormation { get; set; }
    public int? AttackingFormation { get; set; }

    // ---- Role layers ----
    public int? RoleCaManager { get; set; }
    /// <summary>
    /// DerivedColumns takes the role column names from each StaffRoles.All entry's Column, not from
    /// these properties through nameof. Renaming a property here therefore leaves that list
    /// unchanged, and the two must be kept in step by hand.
    /// </summary>
    public int? RoleCaAssistantManager { get; set; }
    public int? RoleCaCoach { get; set; }
    public int? RoleCaFitnessCoach { get; set; }
    public int? RoleCaGoalkeepingCoach { get; set; }
    public int? RoleCaSetPieceCoach { get; set; }
    public int? RoleCaHeadPhysio { get; set; }
    public int? RoleCaPhysio { get; set; }
    public int? RoleCaHeadOfSportsScience { get; set; }
    public int? RoleCaSportsScientist { get; set; }
    public int? RoleCaChiefScout { get; set; }
    public int? RoleCaScout { get; set; }
    public int? RoleCaHeadOfPerformanceAnalysis { get; set; }
    public int? RoleCaPerformanceAnalyst { get; set; }
    public int? RoleCaRecruitmentAnalyst { get; set; }
    public int? RoleCaDirectorOfFootball { get; set; }
    public int? RoleCaTechnicalDirector { get; set; }
    public int? RoleCaHeadOfYouthDevelopment { get; set; }
    public int? RoleCaHeadOfPlayerDevelopment { get; set; }

    // ---- Derived ----
    public int? ProjectedCa { get; set; }
    public int? ProjectedRoleCa { get; set; }
    /// <summary>
    /// Static initializers run in textual order and DerivedColumns spreads this list, so this
    /// declaration must stay above DerivedColumns. If it were moved below, the list would still be
    /// null when DerivedColumns is built, and the type initializer would throw.
    /// </summary>
    public static IReadOnlyList<string> ProjectedColumns { get; } =
        [nameof(ProjectedCa), nameof(ProjectedRoleCa)];
    /// <summary>
    /// Headroom, BestRole, BestRoleCa, JobRoleCa and JobRoleRank appear in DerivedColumns through
    /// nameof, so renaming any of them also changes the name that list reports.
    /// </summary>
    public int? Headroom { get; set; }
    public string? BestRole { get; set; }
    public int? BestRoleCa { get; set; }
    public int? JobRoleCa { get; set; }
    public int? JobRoleRank { get; set; }

    // ---- Training star ratings ----
    public double? StarsAttackingTactical { get; set; }
    /// <summary>
    /// DerivedColumns builds these names as Stars followed by the first item of each
    /// StaffTrainingStars.Areas entry. Each property name must equal that concatenation for the
    /// list to name a real column, because nothing ties the two together at compile time.
    /// </summary>
    public double? StarsAttackingTechnical { get; set; }
    public double? StarsDefendingTactical { get; set; }
    public double? StarsDefendingTechnical { get; set; }
    public double? StarsPossessionTactical { get; set; }
    public double? StarsPossessionTechnical { get; set; }
    public double? StarsGoalkeeping { get; set; }
    public double? StarsFitness { get; set; }
    public double? StarsSetPieces { get; set; }

    /// <summary>The names of every derived column: role ceilings, best role, job role, headroom, training stars and projections.</summary>
    public static IReadOnlyList<string> DerivedColumns { get; } =
    [
        .. StaffRoles.All.Select(r => r.Column),
        nameof(BestRole),
        nameof(BestRoleCa),
        nameof(JobRoleCa),
        nameof(JobRoleRank),
        nameof(Headroom),
        .. StaffTrainingStars.Areas.Select(a => "Stars" + a.Item1),
        .. ProjectedColumns,
    ];

    /// <summary>Mean of the six coaching columns present; null where none are.</summary>
    public double? CoachingAverage
    {
        // Recomputed on every read, so there is no cached value to invalidate when a coaching
        // property changes.
        get
        {
            double sum = 0;
            int count = 0;
            // Nulls are skipped rather than counted as zero, so the mean covers present values
            // only. For example, with Attacking 14, Defending 15, Tactical 17 and the other three
            // null, sum ends at 46 and count at 3.
            foreach (double? value in new[]
            {
                CoachingAttacking, CoachingDefending, CoachingFitness,
                CoachingPossession, CoachingTactical, CoachingTechnical,
            })
            {
                if (value is not null)
                {
                    sum += (double)value;
                    count++;
                }
            }
            // Continuing the example, 46 / 3 is 15.333…, which rounds to one decimal as 15.3.
            // Math.Round without a mode rounds exact midpoints to the even digit. With all six
            // columns null, count stays 0 and null is returned instead of dividing by zero.
            return count == 0 ? null : Math.Round(sum / count, 1);
        }
    }
}
