namespace FMScoring;

/// <summary>
///     LIKELY TRANSFER PRICE: a hand-built estimate of what a club would charge to buy a player
///     outright.
///
///     The shape is a log-ratio: each factor supplies decades of price, the model sums them, and
///     the total is taken as 10^sum times a base price. Multiplying keeps the result positive
///     and lets a single strong driver (reputation) move the price by an order of magnitude
///     while weak ones (class, division) stay proportionate.
///
///     ORDER, because it decides the answer:
///       1. The save file's own value wins whenever FM wrote one.
///       2. A retiring player is effectively free.
///       3. A player with no club is a free: zero, on the basis of having no club.
///       4. A minimum-fee release clause is a genuine valuation - the player can always be
///          bought for that, so it is a real upper sense of price.
///       5. Otherwise the model runs, capped at the maximum price.
///
///     Nine factors, summed in log space: reputation, ability, age, wage vs the reputation it
///     implies, division, contract length, potential, nation market ceiling and the selling
///     club's balance. A factor with nothing to push with returns zero decades and is left out
///     of the breakdown.
///
///     This is a ROUGH estimate and the UI must say so. It will miss possible, unknown talents,
///     inflated superstar prices, unusual tastes and one-club obsessions. What it is good for is
///     ranking a shortlist.
/// </summary>
public sealed class LikelyPriceCalculator
{
    private readonly PriceWeights _weights;

    public LikelyPriceCalculator(PriceWeights? weights = null)
    {
        // With no weights passed in, every calculator shares PriceWeights.Default.
        _weights = weights ?? PriceWeights.Default;
    }

    /// <exception cref="ArgumentNullException"><paramref name="inputs"/> is null</exception>
    public LikelyPrice Calculate(LikelyPriceInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        // 1. FM's own figure is authoritative and there is nothing to compute.
        if (inputs.SaveTransferValueGbp is { } saveValue && saveValue is >= 0 and not 0xFFFFFFFF)
        {
            // Zero counts as a real save value and wins here. Only negative values and 0xFFFFFFFF
            // fall through to the rules below.
            return new LikelyPrice(saveValue, PriceBasis.SaveValue,
                [new PriceFactor("SaveValue", 1d, "FM's own asking price, from the loaded save")]);
        }

        // 2-3. No club, or retiring: there is no fee to negotiate.
        if (inputs.IsRetiring)
        {
            // Retiring is checked before free agent, so a retiring player with no club reports the
            // Retiring basis. Both give zero.
            return new LikelyPrice(0, PriceBasis.Retiring, [new PriceFactor("Retiring", 0d, "Is retiring at the end of the season")]);
        }

        if (inputs.IsFreeAgent)
        {
            return new LikelyPrice(0, PriceBasis.FreeAgent, [new PriceFactor("FreeAgent", 0d, "Has no club, so there is no fee")]);
        }

        // 4. A minimum-fee release clause is the one genuine number on offer.
        if (inputs.MinimumFeeReleaseClauseGbp is { } clause and > 0)
        {
            // This is reached only when there is no usable save value and the player has a club.
            return new LikelyPrice(clause, PriceBasis.ReleaseClause, [new PriceFactor("ReleaseClause", 1d, "A minimum-fee release clause sets the asking price")]);
        }

        // 5. The model. World reputation is the better read on a player's level; when it is
        //    blank, fall back to current reputation.
        var reputation = inputs.WorldReputation is > 0 ? inputs.WorldReputation : inputs.CurrentReputation is > 0 ? inputs.CurrentReputation : null;
        // The age factor cannot run without an age, and the base price is anchored to reputation.
        // Lacking either, the price is Unknown rather than a guess.
        if (reputation is null || inputs.Age is not > 0)
        {
            return LikelyPrice.Unknown;
        }

        var factors = new List<PriceFactor>(7);

        // Reputation is the only factor always recorded. The others add an entry only when they
        // have an input, and the age factor only outside the peak band.
        var logRatio = ReputationDecades(reputation.Value, factors);
        logRatio += AbilityDecades(inputs, factors);
        logRatio += AgeDecades(inputs.Age.Value, factors);
        logRatio += WageDecades(inputs, reputation.Value, factors);
        logRatio += DivisionDecades(inputs, factors);
        logRatio += ContractDecades(inputs, factors);
        logRatio += PotentialDecades(inputs, factors);
        logRatio += NationDecades(inputs, factors);
        logRatio += FinancialPressureDecades(inputs, factors);

        // Factors multiply. A total of 0.3 decades gives about twice the base price, and 1.0 gives
        // ten times. The cap applies only to the model, never to save values or release clauses.
        var gbp = Math.Min(_weights.BasePriceGbp * Math.Pow(10d, logRatio), _weights.MaximumPriceGbp);

        return new LikelyPrice(Round(gbp), PriceBasis.Model, factors);
    }

    private double ReputationDecades(int reputation, List<PriceFactor> factors)
    {
        // For example, 500 above the reference reputation at 1 decade per thousand gives 0.5
        // decades, which is about ×3.16.
        var decades = (reputation - _weights.ReferenceReputation) / 1000.0 * _weights.ReputationDecadesPerThousand;
        Add(factors, "Reputation", decades, $"World reputation {reputation:N0}");
        return decades;
    }

    private double AbilityDecades(LikelyPriceInputs inputs, List<PriceFactor> factors)
    {
        if (inputs.CurrentAbility is not > 0)
        {
            return 0d;
        }

        var decades = (inputs.CurrentAbility!.Value - _weights.ReferenceAbility) / 10.0 * _weights.AbilityDecadesPerTen;
        Add(factors, "CurrentAbility", decades, $"Current ability {inputs.CurrentAbility}");
        return decades;
    }

    private double AgeDecades(int age, List<PriceFactor> factors)
    {
        double decades;
        string reason;

        if (age < _weights.PeakAgeFrom)
        {
            decades = -(_weights.PeakAgeFrom - age) * _weights.YoungDecadesPerYear;
            reason = $"{age} - below the {_weights.PeakAgeFrom}-{_weights.PeakAgeTo} peak";
        }
        else if (age > _weights.PeakAgeTo)
        {
            var past = age - _weights.PeakAgeTo;
            // The squared term makes each further year cost more. Three years past peak gives 3 ×
            // per-year plus 9 × per-year-squared.
            decades = -(past * _weights.OldDecadesPerYear + past * past * _weights.OldDecadesPerYearSquared);
            reason = $"{age} - {past} year(s) past peak";
        }
        else
        {
            // Both ends of the peak band count as peak and add no factor.
            return 0d;
        }

        Add(factors, "Age", decades, reason);
        return decades;
    }

    private double WageDecades(LikelyPriceInputs inputs, int reputation, List<PriceFactor> factors)
    {
        if (inputs.WageGbpPerWeek is not > 0)
        {
            return 0d;
        }

        // What the reputation alone implies.
        var expected = _weights.ReferenceWageGbpPerWeek * Math.Pow(10d, (reputation - _weights.ReferenceReputation) / 1000.0 * _weights.ReputationDecadesPerThousand);

        // A wage equal to what the reputation implies gives zero. A wage ten times that gives one
        // decade times the wage weight.
        var decades = Math.Log10(inputs.WageGbpPerWeek!.Value / expected) * _weights.WageDecadesPerDecade;
        Add(factors, "Wage", decades, $"£{inputs.WageGbpPerWeek:N0}/week against ~£{expected:N0} expected");
        return decades;
    }

    private double DivisionDecades(LikelyPriceInputs inputs, List<PriceFactor> factors)
    {
        if (inputs.DivisionReputation is not > 0)
        {
            return 0d;
        }

        var decades = (inputs.DivisionReputation!.Value - _weights.ReferenceDivisionReputation) / 1000.0
                      * _weights.DivisionDecadesPerThousand;
        Add(factors, "Division", decades, $"Division reputation {inputs.DivisionReputation:N0}");
        return decades;
    }

    private double ContractDecades(LikelyPriceInputs inputs, List<PriceFactor> factors)
    {
        if (inputs.ContractYearsRemaining is not { } years)
        {
            return 0d; // no contract to estimate against
        }

        // Expired contracts arrive as zero years and land here. The multiplier must be positive,
        // because Log10 of zero is negative infinity, which would drive the price to zero.
        if (years <= _weights.ExpiringContractYears)
        {
            var multiplied = Math.Log10(_weights.ExpiringContractMultiplier);
            Add(factors, "ExpiringContract", multiplied, "Six months or less left - close to a free transfer");
            return multiplied;
        }

        var decades = (years - _weights.ReferenceContractYears) * _weights.ContractDecadesPerYear;
        var floor = Math.Log10(_weights.MinimumContractMultiplier);
        // Contracts shorter than the reference lower the price, but never below the minimum
        // multiplier. Longer contracts are not capped.
        var actual = Math.Max(decades, floor);

        Add(factors, "Contract", actual, $"{years:0.#} season(s) remaining");
        return actual;
    }

    private double PotentialDecades(LikelyPriceInputs inputs, List<PriceFactor> factors)
    {
        if (inputs.PotentialAbility is not > 0)
        {
            return 0d;
        }

        var decades = (inputs.PotentialAbility!.Value - _weights.ReferenceAbility) / 10.0 * _weights.PotentialDecadesPerTen;
        Add(factors, "Potential", decades, $"Potential ability {inputs.PotentialAbility}");
        return decades;
    }

    private double NationDecades(LikelyPriceInputs inputs, List<PriceFactor> factors)
    {
        if (inputs.NationCeilingGbp is not > 0)
        {
            return 0d; // no ladder, so no nation signal
        }

        var ceiling = inputs.NationCeilingGbp!.Value;
        // The cast avoids integer division of the two long values before the log is taken.
        var decades = Math.Log10(ceiling / (double)_weights.ReferenceNationCeilingGbp) * _weights.NationPull;
        Add(factors, "NationMarket", decades, $"Nation market ceiling £{ceiling:N0} (FM's own NTRv ladder)");
        return decades;
    }

    private double FinancialPressureDecades(LikelyPriceInputs inputs, List<PriceFactor> factors)
    {
        if (inputs.SellingClubBalanceGbp is not { } balance)
        {
            return 0d;
        }

        // tanh saturates, so one club's deep pockets can't dominate the price.
        var pressure = Math.Tanh(balance / _weights.BalanceScaleGbp) * _weights.FinancialPressurePull;
        // Tiny pressure is dropped so the breakdown does not list a factor of about 1.00.
        if (Math.Abs(pressure) < 0.001)
        {
            return 0d;
        }

        // Tanh keeps the absolute pressure below the pull. The log therefore stays defined only
        // while the pull is at most 1. For example, balance equal to the scale with pull 0.2 gives
        // 0.152 and about +0.061 decades.
        var decades = Math.Log10(1d + pressure);
        Add(factors, "ClubFinances", decades, balance < 0 ? $"Selling club is £{-balance:N0} in debt" : $"Selling club holds £{balance:N0}");
        return decades;
    }

    /// <summary>Converts decades to a price factor, so the breakdown always shows the multiplier.</summary>
    private static void Add(List<PriceFactor> factors, string name, double decades, string reason) => factors.Add(new PriceFactor(name, Math.Pow(10d, decades), reason));

    /// <summary>
    ///     Rounds to three significant figures, because quoting £4,317,836 for a model this rough
    ///     is false precision.
    /// </summary>
    private static long Round(double amount)
    {
        if (amount <= 0)
        {
            return 0;
        }

        // For 4,317,836: floor(log10) is 6, so the scale is 10^4. That gives 431.78, which rounds
        // to 432, giving 4,320,000. Amounts below 100 use scale 1. Math.Round rounds halves to
        // even.
        var scale = Math.Pow(10d, Math.Max(0d, Math.Floor(Math.Log10(amount)) - 2d));
        return (long)(Math.Round(amount / scale) * scale);
    }
}
