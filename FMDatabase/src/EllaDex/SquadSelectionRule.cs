using System.Text.Json.Serialization;

namespace FMDatabase.EllaDex;

/// <summary>One overlay's instruction for how the named player slots of a club
/// should be chosen when a save's team is assembled.</summary>
/// <param name="Path">Where the rule applies: A (the first team), B-G, R1-R3, or "" for the generic pool.</param>
/// <param name="FixtureRuleIndex">The rule's index within its fixture, or null.</param>
/// <param name="RuleGroup">The save's own label: BASE, "Rule 1"..., NATIONAL, "Age: ..." and so on.</param>
/// <param name="TypeId">Index into <see cref="SquadSelectionTypes"/>.</param>
/// <param name="CompareType">-1 less than, 0 equal to, 1 more than.</param>
/// <param name="Value">The size of the requirement.</param>
public sealed record SquadSelectionRule(
    string Path,
    int? FixtureRuleIndex,
    string RuleGroup,
    int TypeId,
    int CompareType,
    long? Value,
    long? Cash,
    int? Currency,
    int? StartYear,
    int? EndYear,
    int? GameType,
    int? SpecifiedTeam,
    int? RelegatedFrom,
    int? ExceptRelegatedFrom,
    int? TeamsBasedInNation,
    int? Division)
{
    /// <summary>
    /// These are the values CompareType takes. For example, LessThan with Value 3 gives a Quota of
    /// 3, while LessThan with Value 0 is an absolute ban with a null Quota. A null or negative
    /// Value gives neither.
    /// </summary>
    public const int LessThan = -1;
    public const int EqualTo = 0;
    public const int MoreThan = 1;

    /// <summary>
    /// Looked up afresh from TypeId on every access.
    /// </summary>
    public SquadRuleType Type => SquadSelectionTypes.Find(TypeId);

    /// <summary>A player the rule says must not play: "less than zero".</summary>
    public bool IsAbsoluteBan => CompareType == LessThan && Value == 0;

    /// <summary>The upper bound a "less than" clause sets, when it is above zero;
    /// otherwise null.</summary>
    public long? Quota => CompareType == LessThan && Value is > 0 ? Value : null;
}
