using FMTools.MatchEngine;
using FMTools.Projection;

namespace FMTools.Builder;

/// <summary>
/// Turns a 0–100 match-engine score into per-attribute floors: for every
/// attribute the position's profile scores, the lowest rating whose curve
/// reaches the target.
/// </summary>
public static class MatchEngineScoreFloors
{
    /// <summary>
    /// Per-attribute floors for the position at the given 0–100 match-engine
    /// score. A non-positive score has no floor, and an unknown position no
    /// profile, so an empty dictionary in both cases.
    /// </summary>
    public static Dictionary<AttributeType, int> For(string positionKey, double targetScore100)
    {
        // Each call returns its own dictionary, including the early returns.
        var floors = new Dictionary<AttributeType, int>();
        if (targetScore100 <= 0 || MatchEngineProfileScorer.For(positionKey, 0) is not { } profile)
        {
            return floors;
        }

        // Scores above 100 are treated as 100. Worked example: 75 becomes 0.75.
        var target = Math.Clamp(targetScore100, 0d, 100d) / 100d;

        foreach (var rule in profile.Attributes)
        {
            // A rule naming no AttributeType member places no floor.
            if (!Enum.TryParse<AttributeType>(rule.Attribute, out var attribute))
            {
                continue;
            }

            var required = Invert(MatchEngineCurves.For(rule.CurveType), target);
            // When several rules name the same attribute, the highest floor wins. The first sight
            // reads 0 here.
            floors[attribute] = Math.Max(floors.GetValueOrDefault(attribute), required);
        }

        return floors;
    }

    /// <summary>
    /// The lowest rating from 1 to 20 whose curve value has reached the
    /// target, allowing a small tolerance for floating-point error; 20 if
    /// none does.
    /// </summary>
    private static int Invert(IAttributeCurve curve, double target)
    {
        for (var rating = 1; rating <= 20; rating++)
        {
            // The 1e-9 tolerance lets a curve that lands on the target, give or take
            // floating-point error, count as reaching it.
            if (curve.Evaluate(rating) >= target - 1e-9)
            {
                return rating;
            }
        }

        // A target no rating reaches gives the same 20 as one first met at 20.
        return 20;
    }
}
