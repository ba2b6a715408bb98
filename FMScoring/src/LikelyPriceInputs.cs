using FMTools.Models;

namespace FMScoring;

/// <summary>Save columns that describe a player's likely market value.</summary>
public sealed record LikelyPriceInputs
{
    /// <summary>Save value meaning that no value is stored.</summary>
    public const long SaveValueNone = 4294967295L;

    /// <summary>
    /// Each input is nullable so that a value missing from the save can be told apart from a stored
    /// zero.
    /// </summary>
    public int? WorldReputation { get; init; }
    public int? CurrentReputation { get; init; }
    public int? CurrentAbility { get; init; }
    public int? PotentialAbility { get; init; }
    public int? Age { get; init; }
    public int? WageGbpPerWeek { get; init; }
    /// <summary>
    /// This is fractional, so a part-year such as six months can be held as 0.5.
    /// </summary>
    public double? ContractYearsRemaining { get; init; }

    /// <summary>Reputation of the player's division.</summary>
    public int? DivisionReputation { get; init; }

    /// <summary>Nation wealth ceiling; null when not stored.</summary>
    public long? NationCeilingGbp { get; init; }

    /// <summary>Minimum fee or release clause.</summary>
    public long? MinimumFeeReleaseClauseGbp { get; init; }

    /// <summary>
    /// Unlike the inputs above, this is a plain bool, so an unset flag reads as false rather than
    /// unknown.
    /// </summary>
    public bool IsFreeAgent { get; init; }

    /// <summary>Whether the player is retiring.</summary>
    public bool IsRetiring { get; init; }

    /// <summary>Current save <c>m_iTransferValue</c>; <see cref="SaveValueNone"/> when no value is stored.</summary>
    public long? SaveTransferValueGbp { get; init; }

    /// <summary>Selling-club balance used as a financial-pressure proxy.</summary>
    public long? SellingClubBalanceGbp { get; init; }
}
