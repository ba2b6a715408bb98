using IxreVia.Contracts;

namespace FMScoring;

/// <summary>
///     Maps a <see cref="PlayerRow" /> onto the calculator's inputs. Kept apart from
///     <see cref="LikelyPriceCalculator" /> so the calculator stays ignorant of FM's file layout
///     and of <see cref="DateOnly" />.
/// </summary>
public static class LikelyPriceMapper
{
    /// <summary>Every column this needs, so the snapshot loader can SELECT only what exists.</summary>
    public static readonly string[] RequiredColumns =
    [
        "UniqueId", "Age", "WorldReputation", "CurrentReputation", "CurrentAbility",
        "PotentialAbility", "WageGbpPerWeek", "ContractExpiryDate", "ClubId", "ClubSource",
        "IsInLoadedLeague", "MinimumFeeReleaseClauseGbp", "IsRetiring"
    ];

    public static LikelyPriceInputs ToInputs(PlayerRow row,
        DateOnly? on,
        int? divisionReputation = null,
        long? nationCeilingGbp = null,
        long? sellingClubBalanceGbp = null)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Non-positive values become null, so the calculator's "is > 0" checks skip them. A
        // balance is passed through unfiltered because debt is meaningful. The save value is also
        // passed raw, since the calculator filters it. Club 0 is a free agent only with a club
        // source set or when outside the loaded leagues.
        return new LikelyPriceInputs
        {
            WorldReputation = Positive(row.WorldReputation),
            CurrentReputation = Positive(row.CurrentReputation),
            CurrentAbility = Positive(row.CurrentAbility),
            PotentialAbility = Positive(row.PotentialAbility),
            Age = Positive(row.Age),
            WageGbpPerWeek = row.WageGbpPerWeek is > 0 ? row.WageGbpPerWeek : null,
            ContractYearsRemaining = YearsRemaining(row.ContractExpiryDate, on),
            DivisionReputation = divisionReputation is > 0 ? divisionReputation : null,
            NationCeilingGbp = nationCeilingGbp is > 0 ? nationCeilingGbp : null,
            MinimumFeeReleaseClauseGbp = row.MinimumFeeReleaseClauseGbp is > 0 ? row.MinimumFeeReleaseClauseGbp : null,
            IsFreeAgent = row.ClubId == 0 && (row.ClubSource is not null || !row.IsInLoadedLeague),
            IsRetiring = row.IsRetiring == 1,
            SellingClubBalanceGbp = sellingClubBalanceGbp,
            SaveTransferValueGbp = row.SaveTransferValueGbp
        };
    }

    /// <summary>Years left as a fraction, zero once expired. Null when either end is unknown.</summary>
    private static double? YearsRemaining(string? expiry, DateOnly? on)
    {
        // A null date or an unparseable expiry means the contract is unknown. In that case the
        // calculator leaves the contract factor out.
        if (on is null || !DateOnly.TryParse(expiry, out var expiryDate))
        {
            return null;
        }

        var days = expiryDate.DayNumber - on.Value.DayNumber;
        // 730 days gives about 1.999 years. A past expiry gives exactly zero, which counts as
        // expiring.
        return days <= 0 ? 0d : days / 365.25d;
    }

    private static int? Positive(int value) => value <= 0 ? null : value;
}
