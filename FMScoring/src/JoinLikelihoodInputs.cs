using FMTools.Models;

namespace FMScoring;

/// <summary>
/// Raw inputs feeding the weighted-factors join-likelihood estimator. All fields are optional —
/// the estimator simply ignores factors it has no data for.
/// </summary>
public sealed record JoinLikelihoodInputs
{
    /// <summary>The recruiting (our) club's reputation, 1-10.</summary>
    public int? OurClubReputation { get; init; }

    /// <summary>The player's current club's reputation, 1-10. Null for a free agent.</summary>
    public int? CurrentClubReputation { get; init; }

    /// <summary>True when the current club's reputation value is flagged as suspect. Defaults to false.</summary>
    public bool CurrentClubReputationIsSuspect { get; init; }

    /// <summary>The player's own reputation, mapped to an integer 1-10.</summary>
    public int? PlayerReputation { get; init; }

    /// <summary>Years left on the club contract, as a fractional value (0.5 = half a year). Null
    /// for free agents.</summary>
    public double? ContractYearsRemaining { get; init; }

    /// <summary>Months since the player joined his current club.</summary>
    public int? MonthsSinceJoinedClub { get; init; }

    /// <summary>Days since the player joined his current club. Null when unknown.</summary>
    public int? DaysSinceJoinedClub { get; init; }

    /// <summary>Days since the current contract started. Null when unknown.</summary>
    public int? DaysSinceContractStart { get; init; }

    /// <summary>Loyalty attribute, 0-20.</summary>
    public int? Loyalty { get; init; }

    /// <summary>True when this is a retiring contract.</summary>
    public bool IsRetiring { get; init; }

    /// <summary>True when the player is a free agent (no current club).</summary>
    public bool IsFreeAgent { get; init; }

    /// <summary>True when the player is currently at a club at all (not a free agent).</summary>
    public bool IsAtClub { get; init; }

    /// <summary>The player's age in whole years. Null when unknown — the estimator skips factors
    /// needing Age rather than guessing.</summary>
    public int? Age { get; init; }

    /// <summary>Whether the player is on the loan list. Null when unknown — the estimator ignores
    /// the signal rather than treating it as a definite "not listed".</summary>
    public bool? IsLoanListed { get; init; }

    /// <summary>True when the player's contract club is our own club.</summary>
    public bool IsAtOurClub { get; init; }

    /// <summary>True when the player is out on loan.</summary>
    public bool IsOutOnLoan { get; init; }

    /// <summary>Current division's reputation, 1-10. Null for free agent or when unknown.</summary>
    public int? CurrentDivisionReputation { get; init; }

    /// <summary>Our club's division reputation, 1-10.</summary>
    public int? OurDivisionReputation { get; init; }

    /// <summary>Our recruiting club's interest level in this player, as recorded in the save.
    /// Null when the save holds no such data.</summary>
    public int? SaveInterest { get; init; }

    /// <summary>The date reported alongside <see cref="SaveInterest"/>.</summary>
    public DateOnly? SaveInterestReportDate { get; init; }

    /// <summary>The player's own current ability. Raw, not quantised.</summary>
    public int? CurrentAbility { get; init; }

    /// <summary>The player's own potential ability. Raw, not quantised, same as <see cref="CurrentAbility"/>.</summary>
    public int? PotentialAbility { get; init; }

    /// <summary>The player's current contract's numeric type code. Null for free agents and
    /// players without a resolved current contract.</summary>
    public int? ContractTypeCode { get; init; }

    /// <summary>The player's current contract's raw flags. Null for free agents / unresolved
    /// contracts, same as <see cref="ContractTypeCode"/>.</summary>
    public int? ContractFlags { get; init; }

    /// <summary>True when the player is a goalkeeper.</summary>
    public bool IsGoalkeeper { get; init; }

    /// <summary>The player's squad status. Null when unknown.</summary>
    public int? SquadStatus { get; init; }

    /// <summary>The world reputation value.</summary>
    public int? WorldReputation { get; init; }

    /// <summary>The player's own current club's division tier. Null for free agents / clubs with
    /// no division.</summary>
    public int? CurrentDivisionTier { get; init; }

    /// <summary>The player's own nation id. Null when unknown.</summary>
    public int? NationId { get; init; }

    /// <summary>The player's own current club's nation id. Null for free agents / unresolved club.</summary>
    public int? CurrentClubNationId { get; init; }

    /// <summary>The player's own current club's team id. Null for free agents / unresolved club.</summary>
    public long? CurrentClubId { get; init; }

    /// <summary>Our candidate club's own squad.</summary>
    public FmInterestClub? OurSquad { get; init; }
}
