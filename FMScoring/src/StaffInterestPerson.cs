/*
 * Immutable record holding one staff member's ability, reputation, contract, location and
 * relationship values as init-only properties, filled through an object initializer in which only
 * StaffId is required. Non-nullable doubles left unset are 0, except Adaptability, Loyalty and
 * TacticalKnowledge, and unset nullable values stay null.
 */
using System;
using System.Collections.Generic;

namespace FMScoring;

public sealed record StaffInterestPerson
{
    /// <summary>
    /// Being required, any object initializer that omits StaffId fails to compile.
    /// </summary>
    public required long StaffId { get; init; }
    
    public long? ClubId { get; init; }

    public int? JobCode { get; init; }
    public long? TeamCode { get; init; }
    
    public int? NationId { get; init; }
    public int? Age { get; init; }

    public double CurrentAbility { get; init; }
    public double CurrentReputation { get; init; }
    public double WorldReputation { get; init; }
    /// <summary>
    /// The default of 10 applies only when the initializer omits the property; an explicit 0 is
    /// kept as 0.
    /// </summary>
    public double Adaptability { get; init; } = 10;
    public double Loyalty { get; init; } = 10;

    public double? Wage { get; init; }

    public int? DaysSinceJoined { get; init; }
    public int? DaysSinceContractStart { get; init; }
    public int? DaysToExpiry { get; init; }
    public int? DaysUnemployed { get; init; }

    public bool Retiring { get; init; }

    /// <summary>
    /// Record value equality compares this array by reference, so two people whose preferences hold
    /// the same bytes in separate arrays are not equal.
    /// </summary>
    public byte[]? Preferences { get; init; }
    
    public int? PreferredJobCode { get; init; }
    
    public int? FootballGame { get; init; }
    
    public long? PlayingClubId { get; init; }

    public double JudgingPlayerAbility { get; init; }

    /// <summary>
    /// Defaults to 1 rather than 0 when not set.
    /// </summary>
    public double TacticalKnowledge { get; init; } = 1;

    public double CoachingGoalkeeping { get; init; }
    public double CoachingFitness { get; init; }
    public double CoachingSetPieces { get; init; }

    public double FavoursUs { get; init; }
    public double DislikesUs { get; init; }
    public double FavoursHisClub { get; init; }
    public double DislikesHisClub { get; init; }

    public double LikesOurManager { get; init; }
    public double DislikesOurManager { get; init; }
    public double LikesHisManager { get; init; }
    public double DislikesHisManager { get; init; }

    public bool PlanAgainstTeamStaff { get; init; }

    public bool CurrentFirstTeam { get; init; }

    public double? HisClubReputation { get; init; }
    public double? HisStature { get; init; }
    public double? HisParentReputation { get; init; }
    public double? HisLeagueReputation { get; init; }
    public bool HisClubAffiliate { get; init; }

    public int? LocationNation { get; init; }
    public int? LocationContinent { get; init; }
    public int? LocationRegion { get; init; }
    public int? LocationEconomicTier { get; init; }
    public int? NationalityContinent { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    public double? AskedWage { get; init; }
    
    public StaffInterestRivalry? HisClubRivalsUs { get; init; }

    public bool HisClubIsOurFierceRival { get; init; }
    
    /// <summary>
    /// Starts as the shared empty array, so it can be enumerated without a null check unless an
    /// initializer sets it to null; like Preferences, equality compares the list by reference.
    /// </summary>
    public IReadOnlyList<(double Score, StaffInterestRivalry Relation)> FavouredRivals { get; init; }
        = Array.Empty<(double, StaffInterestRivalry)>();
}
