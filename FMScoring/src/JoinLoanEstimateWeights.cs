using System.Collections.Generic;

namespace FMScoring;

/// <summary>
/// The weights of the logistic regression that estimates how likely a player is to refuse talks about a loan
/// approach. Every number the model uses to turn inputs into an estimate is gathered in one place.
/// </summary>
/// <remarks>
/// <para>
/// These are the shipped defaults. A system can pass weights of its own to the calculator instead, so swapping a
/// fit is a data change, not a code change.
/// </para>
/// <para>
/// The shape of the model is a single <see cref="Intercept"/>, plus a log-odds term for each factor that applies.
/// A positive term pushes the estimate toward a refusal and a negative one away from it. A key player status, an
/// ability past the hinge, youth, age past the settled age, joining in the last three months and a low division
/// push toward a refusal. Being loan-listed pushes away from one.
/// </para>
/// </remarks>
public sealed record JoinLoanEstimateWeights
{
    /// <summary>The base log-odds of a refusal, before any factor applies.</summary>
    public double Intercept { get; init; } = -0.10;

    /// <summary>The player sits in one of the key-player statuses: a star or important player at his club.</summary>
    public double KeyPlayer { get; init; } = 4.42;

    /// <summary>
    /// The statuses that count as a key player, as FM stores them: <c>1</c> a star, <c>2</c> an important
    /// player.
    /// </summary>
    public IReadOnlySet<int> KeyPlayerStatuses { get; init; } = new HashSet<int> { 1, 2 };

    /// <summary>
    /// Per 20 points of current ability above <see cref="AbilityHinge"/>. A good player is less likely to drop down
    /// on loan. Below the hinge, ability carries no weight.
    /// </summary>
    public double PerTwentyAbilityOver { get; init; } = 0.74;

    /// <summary>The ability past which the ability weight starts to count.</summary>
    public int AbilityHinge { get; init; } = 80;

    /// <summary>The player is at or under <see cref="YoungAge"/>.</summary>
    public double Young { get; init; } = 2.86;

    /// <summary>The oldest age that still counts as young - 17 and under.</summary>
    public int YoungAge { get; init; } = 17;

    /// <summary>Per 5 years past <see cref="SettledAge"/>: an older player is less open to a loan.</summary>
    public double PerFiveYearsOlder { get; init; } = 0.10;

    /// <summary>The age past which each further year counts toward <see cref="PerFiveYearsOlder"/>.</summary>
    public int SettledAge { get; init; } = 18;

    /// <summary>The player joined his club less than three months ago.</summary>
    public double JoinedUnderThreeMonths { get; init; } = 0.57;

    /// <summary>The player plays at or below <see cref="LowTier"/> of his country's leagues.</summary>
    public double LowDivision { get; init; } = 1.36;

    /// <summary>The highest division tier counted as low: tier 6 and below.</summary>
    public int LowTier { get; init; } = 6;

    /// <summary>The player is loan-listed at his club.</summary>
    public double LoanListed { get; init; } = -3.31;

    /// <summary>The shipped defaults - a system without data of its own scores with this.</summary>
    public static JoinLoanEstimateWeights Default { get; } = new();
}
