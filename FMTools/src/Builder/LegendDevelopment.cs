using FMTools.Projection;

namespace FMTools.Builder;

/// <summary>
/// What it means for a legend to be at a given age, and how far along his
/// development he was.
///
/// A legend's record is a point on his career, not the finished man.
/// <see cref="AbilityAt"/> answers what he was at an earlier age by walking
/// his ability up towards his legendary number at the pace a typical player
/// keeps. <see cref="Suggest"/> reads a maturity off his record by comparing
/// where he stood against where a typical player of his age stands.
/// </summary>
public static class LegendDevelopment
{
    /// <summary>
    /// Where a typical player of each age has reached, as a fraction of his
    /// ceiling.
    /// </summary>
    private static readonly PiecewiseCurve TypicalShare = new()
    {
        Bands =
        [
            new(15, 0.32), new(16, 0.38), new(17, 0.45), new(18, 0.52), new(19, 0.60),
            new(20, 0.66), new(21, 0.72), new(22, 0.78), new(OldestInformativeAge, 0.82), new(24, 0.86),
            new(25, 0.90), new(26, 0.93), new(27, 0.95), new(28, 0.96),
            new(int.MaxValue, 0.97)
        ]
    };

    /// <summary>
    /// The oldest age whose record is read for a maturity. <see cref="Suggest"/>
    /// assumes an ordinary development for any record older than this.
    /// </summary>
    public const int OldestInformativeAge = 23;

    /// <summary>
    /// The head start each maturity carries on top of the age itself.
    /// </summary>
    public static double HeadStart(LegendMaturity maturity) => maturity switch
    {
        LegendMaturity.Late => 0.25,
        LegendMaturity.Early => 0.42,
        LegendMaturity.VeryEarly => 0.52,
        _ => 0.32 // LegendMaturity.Normal
    };

    /// <summary>
    /// How early a player of each maturity got there, as a share of his
    /// <see cref="HeadStart"/>. Nothing is spent for <see cref="LegendMaturity.Late"/>.
    /// </summary>
    public static double Precocity(LegendMaturity maturity) => maturity switch
    {
        LegendMaturity.Late => 0.0,
        LegendMaturity.Early => 0.45,
        LegendMaturity.VeryEarly => 0.70,
        _ => 0.20 // LegendMaturity.Normal
    };

    /// <summary>
    /// Where a typical player of this age has reached, as a fraction of his
    /// ceiling. Negative ages are read as zero.
    /// </summary>
    public static double TypicalShareOfPotential(int age) => TypicalShare.Evaluate(Math.Max(age, 0));

    /// <summary>
    /// Works out the maturity to use, from a legend's own record, and says
    /// why. A record without a usable age or ability, or one older than
    /// <see cref="OldestInformativeAge"/>, is given <see cref="LegendMaturity.Normal"/>.
    /// Otherwise the gap between his share of his potential and the typical
    /// share at his age picks the maturity.
    /// </summary>
    public static LegendMaturity Suggest(int age, int currentAbility, int potentialAbility, out string reason)
    {
        // Zero or negative in any of the three means no usable record. This also keeps the
        // division below away from a zero potential.
        if (age <= 0 || potentialAbility <= 0 || currentAbility <= 0)
        {
            reason = "His record carries no usable age or ability, so an ordinary development was assumed.";
            return LegendMaturity.Normal;
        }

        // The cast keeps the division from being integer division, where 120 / 160 would give 0.
        // The share can pass 1 when current ability is above potential.
        var share = (double)currentAbility / potentialAbility;
        var typical = TypicalShareOfPotential(age);

        // Past OldestInformativeAge nearly every player is close to his ceiling,
        // so the undershoot or overshoot here says nothing about how early he
        // got there.
        if (age > OldestInformativeAge)
        {
            reason =
                $"His record is from age {age}, by which nearly every player is close to his ceiling — " +
                $"he is on {share:P0} of it and {typical:P0} is typical. That says nothing about how " +
                "early he got there, so an ordinary development was assumed. Set it yourself if you know better.";
            return LegendMaturity.Normal;
        }

        // Worked example: at 18 with 120 of 160 the share is 0.75. If the typical share there is
        // 0.52, the residual is 0.23, which reads as VeryEarly.
        var residual = share - typical;
        // The 0.18 test must come before the 0.08 test because the ranges nest. Anything strictly
        // between -0.08 and 0.08 is Normal.
        var suggestion = residual >= 0.18 ? LegendMaturity.VeryEarly
            : residual >= 0.08 ? LegendMaturity.Early
            : residual <= -0.08 ? LegendMaturity.Late
            : LegendMaturity.Normal;

        reason =
            $"At {age} he was already on {share:P0} of his potential, against {typical:P0} for a " +
            $"normal development — {Math.Abs(residual):P0} {(residual >= 0 ? "ahead of" : "behind")} the curve.";
        return suggestion;
    }

    /// <summary>
    /// What he could do at <paramref name="age"/>, walking the man up from
    /// his youth — <paramref name="youthAbility"/> at <paramref name="youthAge"/> — to his legendary
    /// number at <paramref name="legendAge"/>.
    ///
    /// He moves in proportion to how far a typical player moves between the
    /// two ages, clamped to that range and rounded at the end. Where there is
    /// no rise to walk, he keeps <paramref name="youthAbility"/>.
    /// </summary>
    public static int AbilityAt(
        int age,
        int youthAge,
        int youthAbility,
        int legendAge,
        int legendAbility)
    {
        // Equal ages leave no span to walk, and a legend no better than his youth has no rise.
        // Either way he keeps his youth ability.
        if (legendAge <= youthAge || legendAbility <= youthAbility)
        {
            return youthAbility;
        }

        // Where a typical player sits at each end; no movement if the curve
        // does not rise between them.
        var youngShare = TypicalShareOfPotential(youthAge);
        var oldShare = TypicalShareOfPotential(legendAge);
        // If both ages read the same share, the division below would be by zero, so this returns
        // first.
        if (oldShare <= youngShare)
        {
            return youthAbility;
        }

        // Ages outside the two ends are pinned to the nearer end first. Worked example: with
        // shares 0.38 at youth, 0.86 at the legend age and 0.66 at the asked age, the fraction is
        // 0.28 / 0.48 ≈ 0.583. From 100 to 160 that gives 135.
        var fraction = Math.Clamp((TypicalShareOfPotential(Math.Clamp(age, youthAge, legendAge)) - youngShare) / (oldShare - youngShare), 0, 1);
        // AwayFromZero makes an exact .5 round up. The default banker's rounding would send it to
        // the even neighbour.
        return (int)Math.Round(youthAbility + (fraction * (legendAbility - youthAbility)), MidpointRounding.AwayFromZero);
    }
}
