/*
 * Turns a finished squad-fit breakdown into text a scout can read, keeping every score number as
 * given. Describe takes one of two paths: a player already at the club is described by his average
 * closeness with the rest of his own group, while a target is described against the group he would
 * join, starting from that group's first member and then the if-then steps. Both paths build a
 * headline, a score line, a list of reasons and a closing note about where the groups came from.
 * Each reason carries a display value and a weight; the weight only decides the order in which
 * reasons are listed.
 */
using System.Text.RegularExpressions;

namespace FMScoring;

/// <summary>
/// A squad-fit breakdown, written so a scout can read it. The numbers in it are the score itself,
/// unchanged. Only the words are new.
/// </summary>
public sealed record SquadFitBreakdownText(
    string Label,
    string Headline,
    string ScoreLine,
    string ReasonsTitle,
    IReadOnlyList<SquadFitReason> Reasons,
    IReadOnlyList<string> Groups,
    string Note);

public static class SquadFitWording
{
    /// <summary>
    /// Indexed by group number, with 0 as the core group; the headlines only index it for groups 1
    /// and 2, so a verdict outside 0 to 2 falls through to the wording that names no group.
    /// </summary>
    private static readonly string[] GroupNames = ["the core group", "secondary group A", "secondary group B"];

    /// <summary>The languages a scout's language card would name, by FM's own ids.</summary>
    private static readonly Dictionary<int, string> Languages = new()
    {
        [1] = "Arabic", [4] = "Croatian", [5] = "Czech", [6] = "Dutch", [7] = "English", [9] = "French",
        [10] = "German", [11] = "Greek", [12] = "Hebrew", [13] = "Hungarian", [14] = "Italian",
        [15] = "Japanese", [18] = "Portuguese", [21] = "Norwegian", [22] = "Serbian", [23] = "Spanish",
        [24] = "Turkish", [28] = "Slovak", [29] = "Swedish", [31] = "Danish", [51] = "Slovenian",
        [53] = "Swahili", [60] = "Bosnian", [78] = "Berber", [114] = "Montenegrin",
    };

    /// <summary>
    /// An id missing from the table is written generically, so id 57 becomes "language 57".
    /// </summary>
    public static string LanguageName(int id) => Languages.TryGetValue(id, out var name) ? name : $"language {id}";

    /// <summary>A language level, out of ten, in FM's own words.</summary>
    public static string LevelWord(int level) => level >= 8 ? "Fluent" : level >= 5 ? "Good" : "Basic";

    /// <summary>The headline judgement of a weighing, in FM's own words.</summary>
    public static string Wording(SquadFitLabel label) => label switch
    {
        SquadFitLabel.ExcellentFit => "Excellent Fit",
        SquadFitLabel.GoodFit => "Good Fit",
        SquadFitLabel.DecentFit => "Decent Fit",
        SquadFitLabel.UnlikelyCoreSocialGroupFit => "Unlikely Core Social Group Fit",
        SquadFitLabel.AwkwardCoreSocialGroupFit => "Awkward Core Social Group Fit",
        _ => "Peripheral",
    };

    /// <summary>
    /// The breakdown, written for someone reading it rather than someone reconciling it. The score is the
    /// same number; only the wording is new.
    /// </summary>
    public static SquadFitBreakdownText Describe(SquadFitBreakdown breakdown)
    {
        ArgumentNullException.ThrowIfNull(breakdown);
        // The club-or-not flag on the explanation picks the wording, because a member and a target
        // are scored on different things.
        return breakdown.Explanation.AtClub ? DescribeMember(breakdown) : DescribeTarget(breakdown);
    }

    private static SquadFitBreakdownText DescribeTarget(SquadFitBreakdown b)
    {
        var e = b.Explanation;
        var verdict = e.Verdict;
        var spot = Wording(verdict.Label);

        var name = Name(b, b.Player.Uid);
        // Any group number other than 0, 1 or 2 falls to the last arm, which treats him as fitting
        // no group.
        var headline = verdict.Group switch
        {
            0 => name + " would join " + b.ClubName + "'s core group.",
            1 or 2 => $"{name} would join {GroupNames[verdict.Group]}, not the core group.",
            _ => $"{name} would not fit easily into any of {b.ClubName}'s social groups.",
        };

        // The thresholds quoted here are fixed text and are not read from the verdict.
        var band = verdict.Group switch
        {
            0 => $"Score {verdict.Value}. In the core group: Decent from 99, Good from 266, Excellent from 316.",
            1 or 2 => $"Score {verdict.Value}. In a secondary group: Awkward up to 264, Unlikely above.",
            _ => $"Best score {verdict.Value}. A group needs 99.",
        };

        // The group he would join, or else the first one.
        var joined = e.Groups.FirstOrDefault(g => g.Taken) ?? e.Groups.FirstOrDefault();
        // If the explanation has no groups, there is no joined group, so the title stays empty and
        // the reason list stays empty.
        var reasons = new List<SquadFitReason>();
        var against = "";
        if (joined is not null)
        {
            // The first member may be missing from People; the pair reasons are then skipped, but
            // his name still falls back through Name and the step reasons are still listed.
            var first = b.People.GetValueOrDefault(joined.FirstMemberUid);
            var firstName = Name(b, joined.FirstMemberUid);
            against = $"Against {firstName}, the first member of {GroupNames[joined.Group]}, then the others";
            if (first is not null) reasons.AddRange(PairReasons(b, first, b.Player, joined.FirstMember, firstName));
            reasons.AddRange(StepReasons(b, joined.Steps));
        }

        // One line per group, so a group with affinity 80 that he would not join reads "Secondary
        // group A: 80 (needs 99)".
        var groups = e.Groups.Select(g => $"{Capital(GroupNames[g.Group])}: {g.Affinity}" +
            (g.Taken ? " - the group he would join" : g.Affinity < 99 ? " (needs 99)" : "")).ToList();

        // Ordered sorts by weight, heaviest first; the sort is stable, so equal weights keep the
        // order in which they were added.
        return new SquadFitBreakdownText(spot, headline, band, against, Ordered(reasons), groups, Note(b));
    }

    private static SquadFitBreakdownText DescribeMember(SquadFitBreakdown b)
    {
        var e = b.Explanation;
        var verdict = e.Verdict;
        var name = Name(b, b.Player.Uid);

        var headline = verdict.Group switch
        {
            0 => name + " is in " + b.ClubName + "'s core group.",
            1 or 2 => $"{name} is in {GroupNames[verdict.Group]}, not the core group.",
            _ => name + " is not in any of " + b.ClubName + "'s social groups.",
        };

        // The score is the average closeness with the others in his group.
        var others = e.OwnGroup;
        // With nobody else in his group, the reason list below is also left empty.
        var band = others.Count == 0
            ? "No one else in his group to score him with."
            : $"Score {verdict.Value}: how he gets on with the {others.Count} others in his group, on average.";

        // The reasons are the parts his closeness with the others in his group is made of.
        var reasons = new List<SquadFitReason>();
        if (others.Count > 0)
        {
            int n = others.Count;

            // Averages one part over all the others and rounds with Math.Round's default to-even
            // rule, so parts 10 and 15 give 12.5, which becomes 12; a zero average adds no reason,
            // and the weight is the size of the average.
            void Part(string text, Func<SquadFit.PairParts, int> part)
            {
                int value = (int)Math.Round(others.Average(o => part(o.Parts)));
                if (value != 0) reasons.Add(new SquadFitReason(text, Signed(value), Math.Abs(value)));
            }
            Part("Nationality, on average", p => p.Nationality);
            Part("Time at the club together, on average", p => p.Tenure);
            Part("Personality and standing in the hierarchy, on average", p => p.Personality);
            Part("Likes and dislikes, on average", p => p.Relationship);

            Part("Age, on average", p => p.Age);
            Part("Professionalism, on average", p => p.Professionalism);
            Part("Language, on average", p => p.Language);

            // Ranks the others by pair total, closest first, for the best and least lists below.
            var ranked = others.OrderByDescending(o => o.Parts.Total).ToList();
            // Takes the top two, or only one when he has a single group-mate.
            foreach (var high in ranked.Take(Math.Min(2, n)))
                reasons.Add(new SquadFitReason("Gets on best with " + Name(b, high.Uid) + Why(high.Parts), high.Parts.Total.ToString(System.Globalization.CultureInfo.InvariantCulture), 0));
            // Skipping at least two keeps a player off both lists: with 5 others, ranks 0 and 1
            // are best and ranks 4 then 3 are least; with 3 others only rank 2 is least; with 2
            // others nobody is.
            foreach (var low in ranked.Skip(Math.Max(2, n - 2)).Reverse())
                reasons.Add(new SquadFitReason("Gets on least with " + Name(b, low.Uid) + Why(low.Parts), low.Parts.Total.ToString(System.Globalization.CultureInfo.InvariantCulture), 0));
        }

        // Weighted reasons first, heaviest first, then the named pairs.
        var ordered = reasons.OrderByDescending(r => r.Weight).Where(r => r.Weight > 0)
            .Concat(reasons.Where(r => r.Weight == 0)).ToList();

        // A member's text lists no group affinities, and the reasons title is fixed because the
        // reasons cover his whole group.
        return new SquadFitBreakdownText(Wording(verdict.Label), headline, band, "With the rest of his group",
            ordered, [], Note(b));
    }

    /// <summary>Why a pair scores as it does, in words.</summary>
    private static string Why(SquadFit.PairParts parts) => parts.Gate switch
    {
        PairGate.Shut => " (FM shuts the pair out: it scores 0)",
        PairGate.AgeGap => " (too far apart in age: the pair scores 0)",
        _ => parts.Relationship >= 100 ? " (friends: +2000)" : "",
    };

    /// <summary>
    /// a is the group's first member and p is the player being placed; every reason here describes
    /// p beside a.
    /// </summary>
    private static IEnumerable<SquadFitReason> PairReasons(SquadFitBreakdown b, SquadFitPerson a, SquadFitPerson p,
        SquadFit.PairParts parts, string aName)
    {
        // A nationality part above -50 is written as shared, weighted by its size; at -50 or below
        // it reads as nothing in common, with the weight fixed at 50.
        yield return parts.Nationality > -50
            ? new SquadFitReason("Shares a nationality with " + aName, Signed(parts.Nationality), Math.Abs(parts.Nationality))
            : new SquadFitReason("No nationality in common with " + aName, Signed(parts.Nationality), 50);

        // Both personality types go through Spaced, so enum names are split into words.
        if (parts.Personality != 0) yield return new SquadFitReason($"Personalities: {Spaced(SquadFit.TypeOf(p, true))} beside {aName}'s {Spaced(SquadFit.TypeOf(a, true))}", Signed(parts.Personality), Math.Abs(parts.Personality));
        if (parts.Relationship != 0)
            yield return new SquadFitReason(parts.Relationship > 0 ? "Likes " + aName : "Dislikes " + aName, Signed(parts.Relationship), Math.Abs(parts.Relationship));
        if (parts.Age != 0)
        {
            // Signed difference from the player's side: a player of 24 beside a first member of 27
            // gives -3, which reads "3 years younger than".
            int years = p.Age - a.Age;
            var text = years != 0 ? $"{Math.Abs(years)} year{(Math.Abs(years) == 1 ? "" : "s")} {(years < 0 ? "younger" : "older")} than {aName}" : "The same age as " + aName;
            yield return new SquadFitReason(text, Signed(parts.Age), Math.Abs(parts.Age));
        }
        if (parts.Professionalism != 0)
            yield return new SquadFitReason(parts.Professionalism > 0 ? "Professionalism matches " + aName + "'s" : "Professionalism far from " + aName + "'s", Signed(parts.Professionalism), Math.Abs(parts.Professionalism));

        // Say what decides it: the first language shared, or what one speaks of the other's tongues.
        yield return LanguageReason(b, a, p, parts.Language, aName);

        // The age-gap and shut-out gates are weighted 1000, so they sort above the parts they
        // override; capped compatriots add a fixed +150.
        switch (parts.Gate)
        {
            case PairGate.AgeGap:
                yield return new SquadFitReason("Too far apart in age from " + aName + ": FM scores the pair 0, whatever the parts below", "= 0", 1000);
                break;
            case PairGate.Shut:
                yield return new SquadFitReason("FM shuts him out from " + aName + ": the pair scores 0, whatever the parts below", "= 0", 1000);
                break;
            case PairGate.Compatriots:
                yield return new SquadFitReason("Capped compatriots with " + aName, "+150", 150);
                break;
        }
    }

    /// <summary>FM's language term, named: a shared first language, one speaking the other's, or neither.</summary>
    private static SquadFitReason LanguageReason(SquadFitBreakdown b, SquadFitPerson a, SquadFitPerson p, int points, string aName)
    {
        // Both first languages must be known and equal; two missing first languages do not count
        // as shared.
        if (a.Language is { } first && first == p.Language)
            return new SquadFitReason("Shares a first language with " + aName + ": " + LanguageName(first), Signed(points), points);

        // Each of A's tongues that P speaks, best first: one speaking two of them is written with both.
        var spoken = new List<string>();
        // Only tongues p speaks at level 5 or more, that is Good or Fluent, are named, so "Speaks
        // X's French (Fluent) and German (Good)".
        foreach (var toAverage in ALanguages(b, a))
        {
            int level = LevelIn(b, p, toAverage);
            if (level >= 5) spoken.Add(LanguageName(toAverage) + " (" + LevelWord(level) + ")");
        }
        // With nothing spoken well, the value shows "+0" and the weight is fixed at 40, whatever
        // the points were.
        return spoken.Count > 0
            ? new SquadFitReason("Speaks " + aName + "'s " + Join(spoken), Signed(points), points)
            : new SquadFitReason("Speaks none of " + aName + "'s languages well", "+0", 40);
    }

    /// <summary>A's languages, best first: A's first language, then what A speaks.</summary>
    private static IEnumerable<int> ALanguages(SquadFitBreakdown b, SquadFitPerson a)
    {
        // The set stops A's first language being listed again if it also appears among the spoken
        // ones.
        var seen = new HashSet<int>();
        if (a.Language is { } first && seen.Add(first)) yield return first;
        // With no spoken map, A is given the club's home language only when A has a tier and the
        // club has a home language.
        if (a.Spoken is not null)
        {
            foreach (var language in a.Spoken.OrderByDescending(kv => kv.Value).Select(kv => kv.Key))
                if (seen.Add(language)) yield return language;
        }
        else if (a.Tier is not null && b.HomeLanguage is { } home && seen.Add(home)) yield return home;
    }

    /// <summary>What <paramref name="p" /> speaks: their own language at the top, the club's own tongue at the
    /// top where a tier is known, anything else as spoken.</summary>
    private static int LevelIn(SquadFitBreakdown b, SquadFitPerson p, int language)
    {
        // His own first language, and the home language once a tier is known, count as the full
        // 10.
        if (language == p.Language) return 10;
        if (language == b.HomeLanguage && p.Tier is not null) return 10;
        // A spoken map decides the level, and a language missing from it scores 0; without a map,
        // only the home language scores, at his recorded level.
        return p.Spoken is not null ? p.Spoken.GetValueOrDefault(language) : language == b.HomeLanguage ? p.HomeLanguageLevel : 0;
    }

    /// <summary>The if-then steps he takes on from his own read of the group, in words.</summary>
    private static IEnumerable<SquadFitReason> StepReasons(SquadFitBreakdown b, IReadOnlyList<SquadFitStep> steps)
    {
        // Friendships are pooled into one reason worth 2000 each, so two friends show +4000.
        var friends = steps.Where(s => s.Kind == SquadFitStepKind.Friendship).ToList();
        if (friends.Count > 0)
            yield return new SquadFitReason("Friends with " + Join(friends.Select(s => Name(b, s.MemberUid))), Signed(2000 * friends.Count), 2000 * friends.Count);

        // Each dislike is its own reason, weighted by how much it took away: a score falling from
        // 300 to 150 weighs 150.
        foreach (var step in steps.Where(s => s.Kind == SquadFitStepKind.Dislike))
            yield return new SquadFitReason(Name(b, step.MemberUid) + " dislikes him: his score halves", "x0.5", step.Before - step.After);

        var compatriots = steps.Where(s => s.Kind == SquadFitStepKind.Compatriot).ToList();
        if (compatriots.Count > 0)
        {
            // The compatriot steps are summed into one rise, shown with its sign.
            int rise = compatriots.Sum(s => s.After - s.Before);
            yield return new SquadFitReason("A compatriot of " + Join(compatriots.Select(s => Name(b, s.MemberUid))), Signed(rise), rise);
        }

        // Language steps are grouped by the member's first language; members missing from People,
        // or with no first language, share a null group written as "their language".
        foreach (var shared in steps.Where(s => s.Kind == SquadFitStepKind.Language).GroupBy(s =>
            b.People.GetValueOrDefault(s.MemberUid)?.Language))
        {
            int rise = shared.Sum(s => s.After - s.Before);
            string tongue = shared.Key is { } language ? LanguageName(language) : "their language";
            yield return new SquadFitReason("Speaks " + tongue + ", the first language of " + Join(shared.Select(s => Name(b, s.MemberUid))), Signed(rise), rise);
        }

        var clashes = steps.Where(s => s.Kind == SquadFitStepKind.PersonalityClash).ToList();
        if (clashes.Count > 0)
        {
            // The clash steps are summed as After minus Before, so the value is shown with its
            // sign and the weight is its size.
            int fall = clashes.Sum(s => s.After - s.Before);
            yield return new SquadFitReason(clashes.Count == 1 ? "His personality clashes with " + Name(b, clashes[0].MemberUid) + "'s" : $"His personality clashes with {clashes.Count} of the group", Signed(fall), Math.Abs(fall));
        }
    }

    private static string Note(SquadFitBreakdown b)
    {
        // Only the exact string "Save" counts as groups taken from the save; any other basis gets
        // the rough-guide wording.
        var basis = b.Basis == "Save"
            ? $"Worked out from FM's own social groups as your save holds them. "
            : $"Your save holds no social groups for this club, so they were formed here: read it as a rough guide. ";
        return basis + "FM fixes the label on a scout report on the day the report is written, so it can differ from this one.";
    }

    private static IReadOnlyList<SquadFitReason> Ordered(List<SquadFitReason> reasons) =>
        reasons.OrderByDescending(r => r.Weight).ToList();

    /// <summary>
    /// A uid with no known name is written as "player " followed by the uid.
    /// </summary>
    private static string Name(SquadFitBreakdown b, uint uid) => b.Names.GetValueOrDefault(uid, "player " + uid);

    /// <summary>
    /// Zero is shown as "+0", so every value carries a sign.
    /// </summary>
    private static string Signed(int value) => value > 0 ? "+" + value : value < 0 ? "-" + -value : "+0";

    private static string Join(IEnumerable<string> items)
    {
        var list = items.ToList();
        // Three items read "A, B and C", one item reads as itself, and none gives an empty string.
        return list.Count switch { 0 => "", 1 => list[0], _ => string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1] };
    }

    /// <summary>
    /// Empty text is returned as it is; otherwise only the first character is upper-cased, using
    /// the invariant culture.
    /// </summary>
    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Inserts a space wherever a lower-case letter is followed by an upper-case one, so an enum
    /// name written AbcDef reads "Abc Def".
    /// </summary>
    private static string Spaced(PersonalityType type) =>
        Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
}
