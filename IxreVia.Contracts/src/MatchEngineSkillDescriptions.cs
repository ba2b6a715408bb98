/*
 * Pairs a record describing one skill-profile column with a fixed catalogue of seven such records.
 * Find looks a record up by key, and Tooltip builds a multi-line explanation from the record's
 * fields. Position keys in a tooltip go through an optional display-name function and fall back to
 * the raw key.
 */
namespace IxreVia.Contracts;

/// <summary>
/// One entry per skill column. Outcome and Note are pasted into whole sentences by Tooltip, so they
/// carry no trailing period of their own.
/// </summary>
public sealed record MatchEngineSkillDescription(
    string Key,
    string DisplayName,
    string Outcome,
    string Note,
    IReadOnlyList<string> StrongPositions)
{
    /// <summary>
    /// A tooltip explaining the relative rating the player-list columns show for this skill, worded so it
    /// cannot be mistaken for a match statistic.
    /// </summary>
    public string Tooltip(Func<string, string>? displayNameFor = null)
    {
        // Always four lines. The third names the strong positions only when there are any. Each
        // key is mapped through displayNameFor, and the key itself is used when the function is
        // null or returns null. For Dribbling with no function, that line reads "Strongest at DM,
        // CM, ST."
        var lines = new List<string>
        {
            $@"{DisplayName} - {Note}.",
            $@"Fitted to: {Outcome}.",
            StrongPositions.Count > 0
                ? $@"Strongest at {string.Join(", ", StrongPositions.Select(key => displayNameFor?.Invoke(key) ?? key))}."
                : @"No position reaches the strong tier for this skill.",
            @"Shown as a surplus over what this player's current ability predicts: 50 is typical for his level, higher means he does more of it than his ability alone would suggest.",
        };

        // Lines are joined with the running platform's newline, with none after the last line.
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Plain-language explanations of the seven skill-profile columns - what each one measures, what its
/// MatchEngine regression was fitted to, and which positions its strong-tier list names.
/// </summary>
public static class MatchEngineSkillDescriptions
{
    /// <summary>
    /// Linear scan with ordinal, case-sensitive matching, so "goals" finds nothing and returns
    /// null, as does a null key. If keys were duplicated, the first entry would win.
    /// </summary>
    public static MatchEngineSkillDescription? Find(string key) =>
        All.FirstOrDefault(skill => string.Equals(skill.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Goals and Pressing have empty strong-position lists, so their tooltips state that no
    /// position reaches the strong tier.
    /// </summary>
    public static IReadOnlyList<MatchEngineSkillDescription> All { get; } =
    [
        new(
            @"Goals",
            @"ME Goals",
            @"Goals per 90",
            @"how often he scores, not how well he finishes - Heading outweighs Finishing at every ability level",
            Array.Empty<string>()),
        new(
            @"Creation",
            @"ME Creation",
            @"Expected assists per 90",
            @"chance creation, which unlike chance taking varies genuinely between players",
            [
                @"FB",
                @"WB",
                @"DM",
                @"CM",
                @"ST",
            ]),
        new(
            @"Dribbling",
            @"ME Dribbling",
            @"Dribbles completed per 90",
            @"ball carrying past an opponent; the save has no progressive-carry count, so this is dribbles",
            [
                @"DM",
                @"CM",
                @"ST",
            ]),
        new(
            @"AerialDuels",
            @"ME Aerial Duels",
            @"Share of aerial duels won",
            @"the best-measured skill in the set, and the one least related to overall ability",
            [
                @"CB",
                @"FB",
                @"WB",
                @"DM",
                @"CM",
                @"W",
                @"AM",
                @"ST",
            ]),
        new(
            @"GroundDuels",
            @"ME Ground Duels",
            @"Possession won as a share of possession won and lost",
            @"part duelling and part ball security - the denominator rewards not losing the ball",
            [
                @"ST",
            ]),
        new(
            @"Pressing",
            @"ME Pressing Effort",
            @"Pressures attempted per 90",
            @"how much he presses, not how well - FM26, which the model was fitted on, does not model per-player pressing success",
            Array.Empty<string>()),
        new(
            @"Stamina",
            @"ME Stamina",
            @"Sprints per kilometre covered",
            @"repeated high-intensity running; the most repeatable stat on the panel",
            [
                @"ST",
            ]),
    ];
}
