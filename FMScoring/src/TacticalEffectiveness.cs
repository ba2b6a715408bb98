/*
 * Turns player, staff and match inputs into tactical-effectiveness scores on a 0..100 scale. Small
 * scorers produce component values. BuyIn, Understanding and NextMatch combine those components
 * into their parts, and Overall or OverallForMatch blend the parts into a final score. Buy-in and
 * understanding are carried as Low..High ranges, so each formula is applied once to each bound.
 * Every weighted step goes through Round, and most results are passed through ClampByte.
 */
namespace FMScoring;

public readonly record struct TeRange(int Low, int High)
{
    public static TeRange Single(int value) => new(value, value);
}

public readonly record struct TeAbility(int Capability, int Suitability, int Score);

public readonly record struct TeBuyIn(TeRange Support, int Relationships, int Partnerships, int TeammatesAndStaff, int ManagerTendencies, TeRange Score);

public sealed record TeUnderstanding(int TacticalAbility, int Complexity, IReadOnlyList<TeRange> Areas, TeRange Score);

public readonly record struct TeNextMatch(int ReportQuality, int OppositionKnowledge, int AbsorptionPercent, int Score);

public static class TacticalEffectiveness
{
    // Point-wise exposure runs 0..10000; the formulas below use 0..100 percent.
    public const int ExposureScale = 10000;

    /// <summary>
    /// Tiers 0, 1 and 2 have their own factors; any other tier, negative ones included, falls to
    /// 1.075.
    /// </summary>
    public static float TierMultiplier(int tier) => tier switch
    {
        0 => 1.375f,
        1 => 1.275f,
        2 => 1.175f,
        _ => 1.075f,
    };

    private static readonly int[] AiFloors =
    {
        9000, 9000, 8500, 6000, 6000, 6000, 2500, 2500, 500, 2500, 2500,
        2500, 500, 500, 8500, 6000, 6000, 6000, 6000, 6000, 500, 500,
    };

    /// <summary>
    /// Statuses 1..22 index the table directly (status 1 is entry 0); null or any status outside
    /// that range gets 500.
    /// </summary>
    public static int AiClubExposureFloor(int? status) =>
        status is >= 1 and <= 22 ? AiFloors[status.Value - 1] : 500;

    /// <summary>
    /// Weights 20/15/50/15 are applied once per bound. For example, ability 60, buy-in (40,80),
    /// understanding (50,70) and next match 20 give (8+9+25+3, 16+9+35+3) = (45, 63).
    /// </summary>
    public static TeRange Overall(int ability, TeRange buyIn, TeRange understanding, int nextMatch)
    {
        static int Projection(int buyIn, int ability, int understanding, int nextMatch) =>
            Round(buyIn * 0.2f + ability * 0.15f + understanding * 0.5f + nextMatch * 0.15f);

        return new TeRange(
            Projection(buyIn.Low, ability, understanding.Low, nextMatch),
            Projection(buyIn.High, ability, understanding.High, nextMatch)
        );
    }

    // Squad Analysis shows only the high bound for the match at hand.
    public static int OverallForMatch(int ability, TeRange buyIn, TeRange understanding, int nextMatch)
    {
        // Uses weights 25/10/50/15, unlike Overall, and blends only the high bounds.
        return Round(buyIn.High * 0.25f + ability * 0.1f + understanding.High * 0.5f + nextMatch * 0.15f);
    }

    public static TeAbility Ability(int currentAbility, int ratingInPossession, int ratingOutOfPossession)
    {
        // Each rating is capped at current ability, so suitability cannot exceed 100. For example,
        // CA 100, IP 120 and OOP 60 give capability 40, suitability 80, raw 160, multiplier 1.6
        // and score 32.
        int inPossession = Math.Min(ratingInPossession, currentAbility);
        int outOfPossession = Math.Min(ratingOutOfPossession, currentAbility);
        int capability = ClampByte(Round((inPossession + outOfPossession) * 100f / 400f));
        // A zero or negative current ability would divide by zero, so suitability is forced to 0.
        int suitability = currentAbility <= 0
            ? 0
            : ClampByte(Round(((float)outOfPossession / currentAbility + (float)inPossession / currentAbility) * 100f * 0.5f));
        int raw = Math.Clamp(Round(capability * 400f / 100f), 0, 400);
        float multiplier = Math.Clamp(((float)suitability + suitability) / 100f, 0f, 2f);
        int score = ClampByte(Round(raw * multiplier * 100f / 800f));
        return new TeAbility(capability, suitability, score);
    }

    public static TeBuyIn BuyIn(TeRange support, int relationships, int partnerships, int managerTendencies)
    {
        // Relationships carry 80% and partnerships 20%. The two support bounds share this weight
        // and the tendencies weight, so Low and High differ only through support.
        int teammatesAndStaff = Round(partnerships * 0.2f + relationships * 0.8f);
        float teammatesWeight = teammatesAndStaff * 0.2f;
        float tendenciesWeight = managerTendencies * 0.1f;
        TeRange score = new(
            Round(teammatesWeight + support.Low * 0.7f + tendenciesWeight),
            Round(support.High * 0.7f + teammatesWeight + tendenciesWeight)
        );
        return new TeBuyIn(support, relationships, partnerships, teammatesAndStaff, managerTendencies, score);
    }

    public static TeRange Support(int buyInScore, int tier)
    {
        // The scaled value is clamped to -100..100 and then mapped onto 0..100. Buy-in 80 at tier
        // 0 gives 110, which clamps to 100 and yields 100.
        int scaled = Math.Clamp((int)(buyInScore * TierMultiplier(tier)), -100, 100);
        return TeRange.Single(ClampByte(Round((scaled + 100f) * 100f / 200f)));
    }

    public static TeRange ProjectedSupport(int loyalty, int professionalism, int? managerRelation, int relationshipSum)
    {
        // Relation -100..100 maps to 0..100, and a missing relation counts as 50.
        int managerRelationPercent = managerRelation.HasValue
            ? Round((managerRelation.Value + 100f) * 100f / 200f)
            : Round(50f);
        // The sum is cast to sbyte, which keeps only its low eight bits.
        sbyte supportIndicator = (sbyte)(loyalty - 10 + (ClampByte(managerRelationPercent) >> 1) + professionalism + relationshipSum);
        // The bad case sits 60 below the indicator and the best case 40 above it. An indicator of
        // 30 gives -30 and 70, which rescale to (35, 85).
        int pessimisticScaled = Math.Clamp((int)(sbyte)(supportIndicator - 60), -100, 100);
        int bestCaseScaled = Math.Clamp((int)(sbyte)(supportIndicator + 40), -100, 100);
        return Rescale(pessimisticScaled, bestCaseScaled, -100, 100);
    }

    public static int Relationships(IEnumerable<(bool SameTeam, int Loyalty)> sameTeam)
    {
        // The total starts at 50, so an empty sequence gives 50. A same-team entry adds
        // loyalty/10, and any other entry subtracts it.
        float total = 50f;
        foreach (var (sameTeam2, loyalty) in sameTeam)
        {
            total += loyalty / (sameTeam2 ? 10f : -10f);
        }

        return Round(Math.Clamp(total, 0f, 100f));
    }

    public static int Partnerships(IEnumerable<int> strengths)
    {
        float total = 0f;
        // Zero strengths are skipped. Each other strength adds strength/10 - 50, so 800 adds 30
        // and the result is (30+100)/2 = 65.
        foreach (int strength in strengths.Where(static s => s != 0))
        {
            total += strength * 100f / 1000f + -50f;
        }

        return ClampByte(Round((Math.Clamp(total, -100f, 100f) + 100f) * 100f / 200f));
    }

    public static int ManagerTendencies(IEnumerable<int> tacticScores) =>
        Math.Clamp(tacticScores.Sum(static score => score / 10 - 50), -50, 50) + 50;

    public static int TacticalAbility(int anticipation, int composure, int concentration, int decisions, int versatility)
    {
        int[] values = { anticipation, composure, concentration, decisions, versatility };
        // After sorting, index 2 is the median of the five values. It is mapped from 1..20 onto
        // 0..100, so a median of 11 gives 53.
        Array.Sort(values);
        return ClampByte(Round((values[2] - 1f) * 100f / 19f));
    }

    public static int Complexity(int team, int individual, int opposition) =>
        Round(opposition * 0.1f + (individual * 0.3f + team * 0.6f));

    /// <summary>
    /// For example, exposure 2500 gives 25.
    /// </summary>
    public static int ExposurePercent(int exposure) => ClampByte(Round(exposure * 100f / ExposureScale));

    public static TeUnderstanding Understanding(
        int tacticalAbility,
        int complexity,
        IReadOnlyList<int> exposurePercent,
        IReadOnlyList<TeRange> training)
    {
        // Exactly eight entries are required in each list, because areas are paired by index.
        if (exposurePercent.Count != 8 || training.Count != 8)
        {
            throw new ArgumentException("Understanding needs all eight tactical areas.");
        }

        sbyte invertedComplexity = (sbyte)(100 - complexity);
        float abilityWeight = tacticalAbility * 0.25f;
        float complexityWeight = 0.25f * invertedComplexity;
        TeRange[] areas = new TeRange[8];
        int low = 0;
        int high = 0;
        for (int i = 0; i < 8; i++)
        {
            // Exposure counts 30% and ability 25%, and inverted complexity counts 25%. Exposure
            // 50, ability 60 and complexity 40 give 45, and training (10,20) then adds 6 and 12
            // for (51, 57).
            int stat = Round(exposurePercent[i] * 0.5f * 0.6f + abilityWeight + complexityWeight);
            int areaLow = Math.Clamp(stat + Round(training[i].Low * 0.6f), 0, 100);
            int areaHigh = Math.Clamp(stat + Round(training[i].High * 0.6f), 0, 100);
            areas[i] = new TeRange(areaLow, areaHigh);
            low += areaLow;
            high += areaHigh;
        }

        // Multiplying by 0.125 averages the eight clamped areas, and adding 0.5 before truncating
        // rounds that average.
        TeRange score = new((int)(low * 0.125f + 0.5f), (int)(high * 0.125f + 0.5f));
        return new TeUnderstanding(tacticalAbility, complexity, areas, score);
    }

    public static int AbsorptionPercent(int adaptability, int professionalism)
    {
        int average = Round((adaptability + professionalism) * 0.5f);
        // The arms are tested in order, so 10 and 15 hit their exact arms before the next range.
        // An average above 20 gives 0.
        float absorption = average switch
        {
            <= 7 => 0.65f,
            <= 9 => 0.7f,
            10 => 0.75f,
            <= 12 => 0.8f,
            <= 14 => 0.85f,
            15 => 0.9f,
            <= 16 => 0.95f,
            <= 20 => 1f,
            _ => 0f,
        };
        return Round(absorption * 100f);
    }

    public static TeNextMatch NextMatch(int reportQuality, int oppositionKnowledge, int absorptionPercent)
    {
        // Reports weigh 75% and opposition knowledge 25%, scaled by absorption. Report 80,
        // knowledge 40 and absorption 80 give 56.
        float scouting = absorptionPercent / 100f * (oppositionKnowledge * 0.25f + reportQuality * 0.75f);
        return new TeNextMatch(reportQuality, oppositionKnowledge, absorptionPercent, (sbyte)Round(scouting));
    }

    /// <summary>
    /// Adds just under one half with the value's sign and truncates, so rounding is symmetric
    /// around zero: 2.4 gives 2, 2.6 gives 3 and -2.6 gives -3.
    /// </summary>
    public static int Round(float value) => (int)MathF.Truncate(value + MathF.CopySign(0.49999997f, value));

    /// <summary>
    /// Maps both bounds linearly from min..max onto 0..100. Values outside that span end up clamped
    /// by ClampByte.
    /// </summary>
    public static TeRange Rescale(int low, int high, int min, int max)
    {
        float denominator = max - (float)min;
        return new TeRange(
            ClampByte(Round(((low - (float)min) * 100f) / denominator)),
            ClampByte(Round(((high - (float)min) * 100f) / denominator))
        );
    }

    /// <summary>
    /// The sbyte cast keeps the low eight bits before clamping to 0..100, so 150 becomes -106 and
    /// then 0.
    /// </summary>
    private static int ClampByte(int value) => Math.Clamp((int)(sbyte)value, 0, 100);
}
