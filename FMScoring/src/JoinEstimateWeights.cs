namespace FMScoring;

/// <summary>
/// The weights and thresholds of the join estimate model.
/// </summary>
public sealed record JoinEstimateWeights
{
    // used when there is no FM interest at all; it has no FM interest
    // weight and no further fallback of its own
    public static JoinEstimateWeights WithoutFmInterest { get; } = new()
    {
        Intercept = -3.88,
        UnderContract = 2.12,
        UnderContractPerOurThousand = -0.21,
        UnderContractTopFlight = -1.07,
        PerThousandReputationOver = 3.16,
        DivisionAboveOurs = 1.35,
        PerContractYear = 0.43,
        ContractExpiring = -2.43,
        JoinedUnderThreeMonths = 3.50,
        JoinedUnderEightMonths = 1.98,
        YoungUnderContract = 0.20,
        PerTenThousandSettlingIn = 0.19,
        PerFmInterestLog = 0.0,  // no FM interest signal at all
        WhenNoFmInterest = null,
    };

    /// <summary>
    /// Keep this below WithoutFmInterest. Static initializers run in textual order, so if this came
    /// first it would be built while WithoutFmInterest is still null and would have no fallback.
    /// </summary>
    public static JoinEstimateWeights Default { get; } = new();

    /// <summary>
    /// A copy made with a with expression keeps this same fallback, so changes to the main weights
    /// don't reach it. Set it explicitly to change both.
    /// </summary>
    public JoinEstimateWeights WhenNoFmInterest { get; init; } = WithoutFmInterest;

    public double Intercept { get; init; } = -2.4;

    // under contract, with adjustments per thousand and at a top-flight club
    public double UnderContract { get; init; } = 2.17;
    public double UnderContractPerOurThousand { get; init; } = -.09;
    public double UnderContractTopFlight { get; init; } = -.89;

    // reputation bounds, and the margin above which reputation counts
    public int TopFlightNone { get; init; } = 5_900;
    public int TopFlightFull { get; init; } = 7_300;
    public int ReputationMargin { get; init; } = 1_000;
    public double PerThousandReputationOver { get; init; } = 1.81;
    public double DivisionAboveOurs { get; init; } = 1.21;

    // under contract, for each year left on the deal, up to this many
    // years
    public double PerContractYear { get; init; } = .30;
    /// <summary>
    /// At the cap, the contract-year term adds 5 × .30 = 1.50.
    /// </summary>
    public double ContractYearsCap { get; init; } = 5.0;

    // under contract, within this many days of expiring
    public double ContractExpiring { get; init; } = -2.55;
    /// <summary>
    /// This is counted in days, unlike the year-based cap above.
    /// </summary>
    public int ContractExpiringDays { get; init; } = 200;

    // recently joined the current club
    public double JoinedUnderThreeMonths { get; init; } = 1.72;
    public double JoinedUnderEightMonths { get; init; } = 0.48;

    // age < this, under contract
    public double YoungUnderContract { get; init; } = -.74;
    public int YoungAge { get; init; } = 18;

    // settling in, per ten thousand, up to the cap
    public double PerTenThousandSettlingIn { get; init; } = -.03;
    /// <summary>
    /// At the cap, the settling-in term adds 10 × -.03 = -.30.
    /// </summary>
    public int SettlingInCap { get; init; } = 100_000;

    // settling-in windows, in days
    public int SettlingInDaysAfterJoining { get; init; } = 250;
    public int SettlingInDaysAfterRenewal { get; init; } = 100;
    public int RenewalAfterArrivalDays { get; init; } = 30;

    // the fallback when we don't know the player's loyalty
    public int DefaultLoyalty { get; init; } = 10;

    public double PerFmInterestLog { get; init; } = -.37;
    public double YouthDevelopmentRefusal { get; init; } = .96;
}
