using System;
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts;
using FMDatabase;
using FMPlayerDb;

namespace FMDbApp.ViewModels;

/// <summary>One standout attribute chip — its short display name and this
/// candidate's value in it, pre-formatted.</summary>
public sealed record StandoutAttribute(string Key, string Value);

/// <summary>Cell text for a candidate row.</summary>
public static class IntakeRowFormat
{
    /// <summary>Blank when ability figures are hidden, a dash for a value of
    /// zero or less, otherwise the shared figure format.</summary>
    public static string AbilityCell(FigureFormat figures, int value) =>
        !figures.ShowsAbility ? "" :
        value <= 0 ? "—" :
        figures.Ability(value);

    /// <summary>Attributes never shown as standouts: footedness and the
    /// hidden ones. The rest are ranked top four by value, descending value
    /// with table order breaking ties, abbreviated to three letters.</summary>
    static readonly HashSet<string> NotStandout =
        ["LeftFoot", "RightFoot", "Consistency", "ImportantMatches",
         "InjuryProneness", "Versatility", "NaturalFitness", "Dirtiness",
         "Eccentricity", "RushingOutTendency", "PunchingTendency"];

    public static IReadOnlyList<StandoutAttribute> Standouts(IReadOnlyList<int> displayed)
    {
        // Null is rejected up front. An empty list yields no chips, and fewer than four qualifying
        // values yield fewer chips.
        ArgumentNullException.ThrowIfNull(displayed);
        // Slots with no name in this map are dropped by TryGetValue, so the later indexer lookup
        // always finds one.
        var names = PersonRecord.AttributeOffsets;
        return displayed
            .Select((value, slot) => (slot, value))
            .Where(a => a.value > 0
                        && names.TryGetValue(a.slot, out var name)
                        && !NotStandout.Contains(name))
            .OrderByDescending(a => a.value)
            .Take(4)
            .Select(a => new StandoutAttribute(
                Abbreviate(IntakeCandidateMapper.SpacedAttributeName(names[a.slot])),
                a.value.ToString()))
            .ToList();
    }

    /// <summary>
    /// Only the first word counts: "Work Rate" gives "Wor". A word of three letters or fewer is
    /// kept whole, then title-cased.
    /// </summary>
    static string Abbreviate(string spaced)
    {
        var first = spaced.Split(' ')[0];
        var three = first.Length <= 3 ? first : first[..3];
        return char.ToUpperInvariant(three[0]) + three[1..].ToLowerInvariant();
    }
}
