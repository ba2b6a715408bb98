using FMDatabase;

namespace FMPlayerDb;

/// <summary>One attribute badge on an intake candidate: short display name, displayed value.</summary>
public sealed record StandoutAttribute(string Key, string Value);

/// <summary>
/// A prospect's attributes worth a glance, sorted best first.
/// </summary>
public static class IntakeStandouts
{
    /// <summary>
    /// A candidate's four best displayed attributes, names abbreviated. Footedness and the
    /// attributes listed in <see cref="NotStandout"/> are left out.
    /// </summary>
    public static IReadOnlyList<StandoutAttribute> Standouts(IReadOnlyList<int> displayed)
    {
        ArgumentNullException.ThrowIfNull(displayed);
        IReadOnlyDictionary<int, string> names = PersonRecord.AttributeOffsets;
        // Only positive values with a known attribute name qualify. The sort is stable, so equal
        // values keep slot order, and fewer than four qualifying attributes give fewer badges.
        return displayed.Select((value, slot) => (slot, value))
            .Where(a => a.value > 0 && names.TryGetValue(a.slot, out var name) && !NotStandout.Contains(name))
            .OrderByDescending(a => a.value)
            .Take(4)
            .Select(a => new StandoutAttribute(Abbreviate(IntakeCandidateMapper.SpacedAttributeName(names[a.slot])), a.value.ToString()))
            .ToList();
    }

    // The first word of the spaced name, cut to three letters, first letter upper case.
    private static string Abbreviate(string spaced)
    {
        // For example, "Work Rate" gives "Wor" and "Pace" gives "Pac"; a first word of three
        // letters or fewer is kept whole.
        var word = spaced.Split(' ')[0];
        var truncated = word.Length <= 3 ? word : word[..3];
        return char.ToUpperInvariant(truncated[0]) + truncated[1..].ToLowerInvariant();
    }

    private static readonly HashSet<string> NotStandout = new(StringComparer.Ordinal)
    {
        "LeftFoot", "RightFoot", "Consistency", "ImportantMatches", "InjuryProneness",
        "Versatility", "NaturalFitness", "Dirtiness", "Eccentricity", "RushingOutTendency",
        "PunchingTendency",
    };
}
