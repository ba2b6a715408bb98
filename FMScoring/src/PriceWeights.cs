using FMTools.Models;

namespace FMScoring;

/// <summary>Fixed model coefficients for reputation/value anchors.</summary>
public sealed record PriceWeights
{
    /// <summary>
    /// This single shared instance holds the initializer values below. The properties are
    /// init-only, so it can't be changed after construction. A with-expression derives a variant
    /// set of weights and leaves Default untouched.
    /// </summary>
    public static PriceWeights Default { get; } = new();

    /// <summary>
    /// This is the starting price in pounds. Because this is a record, equality is by value. Two
    /// weight sets built with the same numbers compare equal, whichever instance they came from.
    /// </summary>
    public double BasePriceGbp { get; init; } = 12243000;

    /// <summary>Reference reputation for anchor calibration.</summary>
    public int ReferenceReputation { get; init; } = 7000;

    /// <summary>Decade field value added per 1000 reputation points.</summary>
    public double ReputationDecadesPerThousand { get; init; } = 0.1271d;

    /// <summary>Current/potential decade value added per 10 ability points.</summary>
    public double AbilityDecadesPerTen { get; init; } = 0.1522d;

    /// <summary>Reference ability.</summary>
    public int ReferenceAbility { get; init; } = 140;

    /// <summary>First prime-age year.</summary>
    public int PeakAgeFrom { get; init; } = 24;

    /// <summary>Last prime-age year.</summary>
    public int PeakAgeTo { get; init; } = 28;

    /// <summary>Decades discounted per pre-peak year.</summary>
    public double YoungDecadesPerYear { get; init; } = 0.1156d;

    /// <summary>Linear post-peak decay per year.</summary>
    public double OldDecadesPerYear { get; init; } = 0.0422d;

    /// <summary>Quadratic component of the post-peak decay.</summary>
    public double OldDecadesPerYearSquared { get; init; } = 0.0078d;

    /// <summary>Decades added per decade of weekly wage.</summary>
    public double WageDecadesPerDecade { get; init; } = 0.3109d;

    /// <summary>Reference weekly wage.</summary>
    public double ReferenceWageGbpPerWeek { get; init; } = 40000;

    /// <summary>Decades added per 1000 division reputation points.</summary>
    public double DivisionDecadesPerThousand { get; init; } = 0.1097d;

    /// <summary>Reference division reputation.</summary>
    public int ReferenceDivisionReputation { get; init; } = 5500;

    /// <summary>Normal-length contract treated as neutral.</summary>
    public double ReferenceContractYears { get; init; } = 3.0d;

    /// <summary>Decades added per contract year.</summary>
    public double ContractDecadesPerYear { get; init; } = 0.2054d;

    /// <summary>Lower bound on the contract multiplier.</summary>
    public double MinimumContractMultiplier { get; init; } = 0.90d;

    /// <summary>Contracts at or below this length receive a downward discount.</summary>
    public double ExpiringContractYears { get; init; } = 0.5d;

    /// <summary>Multiplier applied to expiring contracts.</summary>
    public double ExpiringContractMultiplier { get; init; } = 0.85d;

    /// <summary>Potential-ability decades added per 10 points.</summary>
    public double PotentialDecadesPerTen { get; init; } = 0.1076d;

    /// <summary>Pull toward the nation ceiling.</summary>
    public double NationPull { get; init; } = 0.1350d;

    /// <summary>Reference nation ceiling used when none is stored.</summary>
    public long ReferenceNationCeilingGbp { get; init; } = 100000000;

    /// <summary>Response to selling-club financial pressure.</summary>
    public double FinancialPressurePull { get; init; } = 0.0461d;

    /// <summary>Balance scale for the financial pressure.</summary>
    public double BalanceScaleGbp { get; init; } = 50000000;

    /// <summary>Upper limit on every likely-price prediction.</summary>
    public long MaximumPriceGbp { get; init; } = 400000000;
}
