using System.Collections.Generic;

namespace IxreVia.Contracts.Staff;

/// <summary>
/// The training-star rating (0.5–5.0) for one squad. <see cref="Enabled"/> gates
/// the display-side pieces (header, cell, sort mapping).
/// </summary>
/// <remarks>
/// Each area is scored on weighted staff attributes (e.g. <c>6 × CoachingAttacking +
/// 3 × CoachingTactical</c>, single-coach areas 9×), plus the <see cref="Mental"/> attributes
/// at 2× each. Then <c>rating = floor(2 × score / 60 + 1) / 2</c>, clamped to [0.5, 5].
/// </remarks>
public static class StaffTrainingStars
{
    /// <summary>Show the star column. OFF: derived rating is unconfirmed.</summary>
    public static bool Enabled => false;

    /// <summary>
    /// Stars (0.5 steps, 0.5–5) from one squad's favourite-staff effective coaching
    /// attributes. <paramref name="attribute"/> resolves an attribute by name
    /// (e.g. "CoachingAttacking") and returns its effective value, or null when no
    /// favourite covers it.
    /// </summary>
    public static double Stars(int area, System.Func<string, double?> attribute)
    {
        System.ArgumentNullException.ThrowIfNull(attribute);

        // `area` indexes the ordered Areas list (0–8). Any other value throws instead of falling
        // back.
        var (_, _, weights) = Areas[area];
        var score = 0.0;
        foreach (var (coach, weight) in weights)
            score += weight * attribute(coach) ?? 0;
        // Mental attributes are added for every area, so they shift all areas' stars together.
        foreach (var mental in Mental)
            score += 2 * attribute(mental) ?? 0;

        // Every 30 points of score adds half a star, and with no points the result is 0.5. For
        // example, a score of 150 gives floor(6) / 2 = 3 stars. If every attribute is 20, the
        // score is 20 × (9 + 6) = 300, which gives 5.5 before the clamp caps it at 5.
        return System.Math.Clamp(System.Math.Floor(2 * score / 60 + 1) / 2, 0.5, 5);
    }

    /// <summary>
    /// Ordered training areas: (key, display label, coach attribute → weight). Paired areas
    /// weight their two coach attributes 6× and 3×; single-coach areas weight it 9×.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label, IReadOnlyDictionary<string, double> Weights)>
        Areas { get; } =
    [
        ("AttackingTactical", "Attacking (tactical)", new Dictionary<string, double>
        {
            ["CoachingAttacking"] = 6,
            ["CoachingTactical"] = 3,
        }),
        ("AttackingTechnical", "Attacking (technical)", new Dictionary<string, double>
        {
            ["CoachingAttacking"] = 6,
            ["CoachingTechnical"] = 3,
        }),
        ("DefendingTactical", "Defending (tactical)", new Dictionary<string, double>
        {
            ["CoachingDefending"] = 6,
            ["CoachingTactical"] = 3,
        }),
        ("DefendingTechnical", "Defending (technical)", new Dictionary<string, double>
        {
            ["CoachingDefending"] = 6,
            ["CoachingTechnical"] = 3,
        }),
        ("PossessionTactical", "Possession (tactical)", new Dictionary<string, double>
        {
            ["CoachingPossession"] = 6,
            ["CoachingTactical"] = 3,
        }),
        ("PossessionTechnical", "Possession (technical)", new Dictionary<string, double>
        {
            ["CoachingTechnical"] = 9,
        }),
        ("Goalkeeping", "Goalkeeping", new Dictionary<string, double>
        {
            ["CoachingGoalkeeping"] = 9,
        }),
        ("Fitness", "Fitness", new Dictionary<string, double>
        {
            ["CoachingFitness"] = 9,
        }),
        ("SetPieces", "Set pieces", new Dictionary<string, double>
        {
            ["CoachingSetPieces"] = 6,
            ["TacticalKnowledge"] = 3,
        }),
    ];

    /// <summary>
    /// Mental attributes included at 2× each in every area's score.
    /// </summary>
    public static IReadOnlyList<string> Mental { get; } = ["Authority", "Determination", "Motivating"];
}
