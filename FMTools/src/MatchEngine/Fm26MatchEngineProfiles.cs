/*
 * Scores attribute values through piecewise linear curves and holds weighted attribute lists for
 * each outfield and goalkeeping position. PiecewiseLinearCurve copies its control points into
 * parallel arrays and interpolates between them, clamping outside the first and last point.
 * MatchEngineCurves keeps one shared curve per MatchEngineCurveType in an array indexed by the
 * enum value, and picks a default family from an attribute name. Fm26MatchEngineProfiles builds
 * nine scoring profiles once, each a list of rules giving an attribute name, a relative weight, an
 * optional curve family (null in most rules) and a confidence level, plus a familiarity multiplier
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FMTools.Suitability;

namespace FMTools.MatchEngine;

/// <summary>
/// One control point: the score the curve returns exactly at this attribute value.
/// </summary>
public readonly record struct CurvePoint(double Value, double Score);

/// <summary>
/// Needs two or more points with strictly increasing values; evaluation clamps below the first and
/// above the last point.
/// </summary>
public sealed class PiecewiseLinearCurve : IAttributeCurve
{
    /// <summary>
    /// Index i of _scores belongs to _values[i]; both are filled by copying, so later changes to
    /// the caller's array do not affect the curve.
    /// </summary>
    private readonly double[] _values;
    private readonly double[] _scores;

    public PiecewiseLinearCurve(params CurvePoint[] points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Two points guarantee at least one segment to interpolate across.
        if (points.Length < 2)
            throw new ArgumentException("A curve needs at least two control points.", nameof(points));
        _values = new double[points.Length];
        _scores = new double[points.Length];
        for (var index = 0; index < points.Length; index++)
        {
            // Equal values are rejected as well, so the span in Evaluate is never zero.
            if (index > 0 && points[index].Value <= points[index - 1].Value)
                throw new ArgumentException("Curve control points must be in increasing attribute order.", nameof(points));
            _values[index] = points[index].Value;
            _scores[index] = points[index].Score;
        }
    }

    /// <summary>
    /// Builds a fresh array on every read, so callers cannot change the curve through it.
    /// </summary>
    public IReadOnlyList<CurvePoint> Points => _values.Select(
        (value, i) => new CurvePoint(value, _scores[i])).ToArray();

    /// <summary>
    /// Finds the first control value at or above the input and interpolates from the point before
    /// it; for ContinuousMeta, 11 lands between 10 (.30) and 12 (.43), fraction .5, giving .365.
    /// </summary>
    public double Evaluate(double value)
    {
        if (value <= _values[0]) return _scores[0];
        for (var index = 1; index < _values.Length; index++)
        {
            // On an exact match this does not skip, so the fraction becomes 1 and that point's own
            // score is returned.
            if (value > _values[index]) continue;
            var span = _values[index] - _values[index - 1];
            var fraction = (value - _values[index - 1]) / span;
            return _scores[index - 1] + fraction * (_scores[index] - _scores[index - 1]);
        }
        // Reached only when the input is above the last control value.
        return _scores[^1];
    }
}

public static class MatchEngineCurves
{
    /// <summary>
    /// Rises slowly at first and steeply near the top: 10 scores only .30 while 20 scores 1.
    /// </summary>
    private static readonly PiecewiseLinearCurve ContinuousMeta = new(
        new(1, 0), new(5, .08), new(8, .18), new(10, .30), new(12, .43), new(14, .59), new(16, .75), new(18, .90), new(20, 1));

    private static readonly PiecewiseLinearCurve StrongContinuous = new(
        new(1, 0), new(5, .15), new(8, .30), new(10, .42), new(12, .55), new(14, .68), new(16, .80), new(18, .91), new(20, 1));

    private static readonly PiecewiseLinearCurve ModerateContinuous = new(
        new(1, 0), new(5, .22), new(8, .38), new(10, .50), new(12, .61), new(14, .72), new(16, .82), new(18, .91), new(20, 1));

    /// <summary>
    /// Gains most of its score by 6 (.60) and then flattens; ThresholdTen below has its knee near
    /// 10 (.75).
    /// </summary>
    private static readonly PiecewiseLinearCurve ThresholdSix = new(
        new(1, 0), new(4, .30), new(6, .60), new(8, .78), new(10, .88), new(12, .94), new(15, .98), new(20, 1));

    private static readonly PiecewiseLinearCurve ThresholdTen = new(
        new(1, 0), new(4, .18), new(6, .38), new(8, .58), new(10, .75), new(12, .88), new(14, .94), new(16, .97), new(20, 1));

    /// <summary>
    /// A straight line from 1 to 20, so 10.5 scores .5.
    /// </summary>
    private static readonly PiecewiseLinearCurve LowImpact = new(new(1, 0), new(20, 1));

    /// <summary>
    /// Static initializers run in textual order, so this must stay below the curve fields; placed
    /// above them, BuildByType would read nulls and throw.
    /// </summary>
    private static readonly IAttributeCurve[] ByType = BuildByType();

    /// <summary>
    /// Casts the enum to its integer value and uses it as the array index; a value outside the
    /// array throws IndexOutOfRangeException.
    /// </summary>
    public static IAttributeCurve For(MatchEngineCurveType type) => ByType[(int)type];

    private static IAttributeCurve[] BuildByType()
    {
        // Sized to the number of enum members, one slot per family.
        var curves = new IAttributeCurve[Enum.GetValues<MatchEngineCurveType>().Length];
        curves[(int)MatchEngineCurveType.ContinuousMeta] = ContinuousMeta;
        curves[(int)MatchEngineCurveType.StrongContinuous] = StrongContinuous;
        curves[(int)MatchEngineCurveType.ModerateContinuous] = ModerateContinuous;
        curves[(int)MatchEngineCurveType.ThresholdSix] = ThresholdSix;
        curves[(int)MatchEngineCurveType.ThresholdTen] = ThresholdTen;
        curves[(int)MatchEngineCurveType.LowImpact] = LowImpact;
        // Any family in the enum with no curve assigned above fails here during type
        // initialization, before any lookup can return null.
        for (var index = 0; index < curves.Length; index++)
        {
            if (curves[index] is null)
                throw new InvalidOperationException($"Curve family '{(MatchEngineCurveType)index}' has no curve behind it.");
        }

        return curves;
    }

    /// <summary>
    /// Exact, case-sensitive name match; any other name, including null, falls to LowImpact, and no
    /// name maps to ThresholdTen.
    /// </summary>
    public static MatchEngineCurveType DefaultFor(string attribute) => attribute switch
    {
        "Pace" or "Acceleration" => MatchEngineCurveType.ContinuousMeta,
        "JumpingReach" or "Dribbling" or "Finishing" => MatchEngineCurveType.StrongContinuous,
        "Anticipation" or "Composure" or "LongShots" or "Determination" or "Balance" or "Strength" or "Aggression"
            => MatchEngineCurveType.ModerateContinuous,
        "Concentration" or "Agility" or "Stamina" or "WorkRate" => MatchEngineCurveType.ThresholdSix,
        _ => MatchEngineCurveType.LowImpact,
    };
}

public static class Fm26MatchEngineProfiles
{
    /// <summary>
    /// The three strings are passed unchanged to MatchEngineModelIdentity.
    /// </summary>
    public static readonly MatchEngineModelIdentity Identity = new("FM26", "26.3.0", "2.4.0");

    /// <summary>
    /// Short alias so each rule line stays compact.
    /// </summary>
    private const EvidenceConfidence Measured = EvidenceConfidence.Measured;

    /// <summary>
    /// Scales a score by how familiar a player is with the position; Competent turns .80 into .72,
    /// and any band not listed gets .60.
    /// </summary>
    public static double FamiliarityMultiplier(FamiliarityBand band) => band switch
    {
        FamiliarityBand.Natural => 1.00,
        FamiliarityBand.Accomplished => .96,
        FamiliarityBand.Competent => .90,
        FamiliarityBand.Unconvincing => .82,
        FamiliarityBand.Awkward => .72,
        _ => .60,
    };

    /// <summary>
    /// Built once when the class is first used; profiles are kept in the order listed in BuildAll.
    /// </summary>
    public static IReadOnlyList<MatchEngineScoringProfile> All { get; } = BuildAll();

    /// <summary>
    /// In every profile the first rule weighs 100 and the weights never rise further down the list.
    /// </summary>
    private static List<MatchEngineScoringProfile> BuildAll() =>
    [
        Goalkeeper(), CentreBack(), FullBack(), WingBack(), DefensiveMidfielder(),
        CentralMidfielder(), AttackingMidfielder(), Winger(), Striker()
    ];

    /// <summary>
    /// The only profile whose rules set curve families (four of them) and the only one passing a
    /// trailing attribute name, here OneOnOnes.
    /// </summary>
    private static MatchEngineScoringProfile Goalkeeper() => new(
        "GK", "Goalkeeper",
        [
            new("Concentration", 100, null, Measured),
            new("OneOnOnes", 55, MatchEngineCurveType.ModerateContinuous, Measured),
            new("Anticipation", 50, null, Measured),
            new("CommandOfArea", 45, null, Measured),
            new("Agility", 40, MatchEngineCurveType.StrongContinuous, Measured),
            new("Handling", 40, MatchEngineCurveType.ModerateContinuous, Measured),
            new("Communication", 40, null, Measured),
            new("Positioning", 40, null, Measured),
            new("Decisions", 40, null, Measured),
            new("Reflexes", 10, MatchEngineCurveType.StrongContinuous, Measured),
            new("Throwing", 10, null, Measured),
            new("Acceleration", 10, null, Measured),
            new("Pace", 10, null, Measured),
            new("Consistency", 10, null, Measured),
            new("Composure", 5, null, Measured),
        ],
        "OneOnOnes");

    /// <summary>
    /// Five rules, the shortest list; JumpingReach weighs twice as much as Tackling.
    /// </summary>
    private static MatchEngineScoringProfile CentreBack() => new(
        "CB", "Central Defender",
        [
            new("JumpingReach", 100, null, Measured),
            new("Tackling", 50, null, Measured),
            new("Heading", 45, null, Measured),
            new("Strength", 35, null, Measured),
            new("Positioning", 10, null, Measured),
        ]);

    /// <summary>
    /// Shares its rules with WingBack; only the code and display name differ.
    /// </summary>
    private static MatchEngineScoringProfile FullBack() => new(
        "FB", "Full Back",
        FullBackRules());

    private static MatchEngineScoringProfile WingBack() => new(
        "WB", "Wing Back",
        FullBackRules());

    /// <summary>
    /// Returns a new list on each call, so FullBack and WingBack do not share a list instance.
    /// </summary>
    private static List<AttributeScoringRule> FullBackRules() =>
    [
        new("Crossing", 100, null, Measured),
        new("Vision", 80, null, Measured),
        new("Anticipation", 70, null, Measured),
        new("Tackling", 60, null, Measured),
        new("Dribbling", 60, null, Measured),
        new("JumpingReach", 45, null, Measured),
        new("WorkRate", 40, null, Measured),
        new("Flair", 30, null, Measured),
        new("Pace", 25, null, Measured),
        new("Consistency", 20, null, Measured),
        new("Technique", 10, null, Measured),
        new("Concentration", 10, null, Measured),
        new("Determination", 10, null, Measured),
        new("Balance", 10, null, Measured),
        new("Acceleration", 5, null, Measured),
        new("Positioning", 5, null, Measured),
    ];

    /// <summary>
    /// Shares its rules with CentralMidfielder through CentralMidfieldRules, which also builds a
    /// new list per call.
    /// </summary>
    private static MatchEngineScoringProfile DefensiveMidfielder() => new(
        "DM", "Defensive Midfielder",
        CentralMidfieldRules());

    private static MatchEngineScoringProfile CentralMidfielder() => new(
        "CM", "Central Midfielder",
        CentralMidfieldRules());

    private static List<AttributeScoringRule> CentralMidfieldRules() =>
    [
        new("Vision", 100, null, Measured),
        new("Anticipation", 45, null, Measured),
        new("Passing", 25, null, Measured),
        new("Tackling", 10, null, Measured),
        new("Pace", 10, null, Measured),
        new("Consistency", 10, null, Measured),
        new("Positioning", 10, null, Measured),
        new("Technique", 10, null, Measured),
        new("Crossing", 5, null, Measured),
        new("Finishing", 5, null, Measured),
        new("Flair", 5, null, Measured),
        new("Decisions", 5, null, Measured),
    ];

    /// <summary>
    /// Vision leads, with Consistency at 75 close behind.
    /// </summary>
    private static MatchEngineScoringProfile AttackingMidfielder() => new(
        "AM", "Attacking Midfielder",
        [
            new("Vision", 100, null, Measured),
            new("Consistency", 75, null, Measured),
            new("Dribbling", 50, null, Measured),
            new("Pace", 30, null, Measured),
            new("Flair", 20, null, Measured),
            new("Crossing", 15, null, Measured),
            new("Anticipation", 10, null, Measured),
            new("Strength", 10, null, Measured),
            new("Pressure", 10, null, Measured),
            new("ImportantMatches", 10, null, Measured),
            new("Finishing", 5, null, Measured),
            new("Heading", 5, null, Measured),
            new("Determination", 5, null, Measured),
            new("Stamina", 5, null, Measured),
            new("Acceleration", 5, null, Measured),
            new("NaturalFitness", 5, null, Measured),
        ]);

    /// <summary>
    /// Consistency leads here, ahead of Vision at 75.
    /// </summary>
    private static MatchEngineScoringProfile Winger() => new(
        "W", "Winger",
        [
            new("Consistency", 100, null, Measured),
            new("Vision", 75, null, Measured),
            new("Flair", 55, null, Measured),
            new("Dribbling", 50, null, Measured),
            new("Finishing", 45, null, Measured),
            new("Heading", 25, null, Measured),
            new("Crossing", 25, null, Measured),
            new("Pressure", 20, null, Measured),
            new("Acceleration", 15, null, Measured),
            new("Stamina", 15, null, Measured),
            new("Balance", 15, null, Measured),
            new("JumpingReach", 10, null, Measured),
            new("NaturalFitness", 10, null, Measured),
        ]);

    /// <summary>
    /// Sixteen rules; Passing and Aggression carry the smallest weight, 5.
    /// </summary>
    private static MatchEngineScoringProfile Striker() => new(
        "ST", "Striker",
        [
            new("Consistency", 100, null, Measured),
            new("Dribbling", 70, null, Measured),
            new("Agility", 55, null, Measured),
            new("Flair", 40, null, Measured),
            new("Pressure", 40, null, Measured),
            new("Stamina", 40, null, Measured),
            new("Decisions", 35, null, Measured),
            new("Anticipation", 30, null, Measured),
            new("Balance", 30, null, Measured),
            new("JumpingReach", 25, null, Measured),
            new("Pace", 20, null, Measured),
            new("Heading", 20, null, Measured),
            new("Determination", 15, null, Measured),
            new("Strength", 15, null, Measured),
            new("Passing", 5, null, Measured),
            new("Aggression", 5, null, Measured),
        ]);
}
