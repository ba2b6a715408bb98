/*
 * Finds a position profile for a game edition and scores raw attributes against it as a 0 to 100
 * weighted average of curve values, returning null when too little of the profile is measurable.
 */
using FMTools.Models;
using FMTools.Projection;

namespace FMTools.MatchEngine;

public static class MatchEngineProfileScorer
{
    public static MatchEngineScoringProfile? For(string? positionKey, int gameEdition = 0) =>
        string.IsNullOrWhiteSpace(positionKey)
            ? null
            : MatchEngineProfiles.For(gameEdition).FirstOrDefault(p =>
                string.Equals(p.PositionKey, positionKey, StringComparison.OrdinalIgnoreCase));

    public static double? RawAbility(
        MatchEngineScoringProfile profile,
        IReadOnlyDictionary<AttributeType, int> attributes)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(attributes);

        // A required attribute that does not parse, is missing or is not positive makes the whole
        // score null.
        if (profile.RequiredAttribute is { } required &&
            (!Enum.TryParse(required, out AttributeType requiredAttribute) ||
             !attributes.TryGetValue(requiredAttribute, out int requiredValue) ||
             requiredValue <= 0))
            return null;

        double total = 0;
        double present = 0;
        foreach (AttributeScoringRule rule in profile.Attributes)
        {
            if (!Enum.TryParse(rule.Attribute, out AttributeType type) ||
                !attributes.TryGetValue(type, out int value) ||
                value <= 0)
                continue;

            present += rule.Weight;
            total += MatchEngineCurves.For(rule.CurveType).Evaluate(Math.Clamp(value, 1, 20)) * rule.Weight;
        }

        // At least two thirds of the profile's weight must be present; for the FM27 CB total of
        // 480, 319 present yields null.
        if (present < profile.TotalWeight * 2 / 3.0)
        {
            return null;
        }
        return Math.Clamp(100.0 * total / present, 0, 100);
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so 72.5 becomes 72; a null profile yields null here
    /// rather than throwing.
    /// </summary>
    public static int? Score100(
        MatchEngineScoringProfile profile,
        IReadOnlyDictionary<AttributeType, int> attributes) =>
        profile is not null && RawAbility(profile, attributes) is { } raw ? (int)Math.Round(raw) : null;
}
