/*
 * Defines immutable records: a rivalry descriptor, a club's rating, location, wage and coaching
 * inputs, and an answer that weighs an integer Score against a Bar, deriving interest and a band
 * from their difference.
 */
namespace FMScoring;

public readonly record struct StaffInterestRivalry(
    int Level,
    int Class,
    bool Fierce = false,
    bool OtherNation = false);

public sealed record StaffInterestClub
{
    public required long ClubId { get; init; }
    public double Reputation { get; init; }
    public double Stature { get; init; }
    public double LeagueReputation { get; init; }
    public int TierByte { get; init; }
    public int NationId { get; init; }
    public int ContinentId { get; init; }
    public int RegionId { get; init; }
    public int? EconomicTier { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public bool Affiliate { get; init; }
    public double WageBudget { get; init; }
    public double WageBill { get; init; }
    public double AssistantWage { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so lookups work without a null check when no holders are
    /// supplied.
    /// </summary>
    public IReadOnlyDictionary<int, IReadOnlySet<int>> HolderNations { get; init; } = new Dictionary<int, IReadOnlySet<int>>();
    public int Game { get; init; } = 1;
    public double ManagerCoachingGoalkeeping { get; init; }
    public double ManagerCoachingFitness { get; init; }
    public double ManagerCoachingSetPieces { get; init; }
    public double JudgeCurrentAbility { get; init; } = 100.0;
    public string? JudgeName { get; init; }
}

public readonly record struct StaffInterestAnswer(
    int Job,
    int Score,
    int Bar,
    string? RuledOut)
{
    public int Margin => Score - Bar;
    /// <summary>
    /// Requires Score strictly above Bar, so a tie is not interest, and any RuledOut reason
    /// overrides the scores.
    /// </summary>
    public bool Interested => RuledOut is null && Score > Bar;
    /// <summary>
    /// RuledOut wins first; otherwise, for example, Score 5000 and Bar 1500 give Margin 3500, which
    /// is Likely; Margin 0 or -2000 is Unlikely.
    /// </summary>
    public StaffInterestBand Band => RuledOut is not null ? StaffInterestBand.RuledOut
        : Margin >= 4000 ? StaffInterestBand.Definitely
        : Margin > 0 ? StaffInterestBand.Likely
        : Margin >= -2000 ? StaffInterestBand.Unlikely
        : StaffInterestBand.NotInterested;
}
