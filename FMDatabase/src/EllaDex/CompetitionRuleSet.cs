/*
 * Holds the result of reading comps.dbc: per-nation rules, per-competition bindings, and the names
 * of members that failed to decode.
 */
namespace FMDatabase.EllaDex;

public sealed record CompetitionRuleSet(
    IReadOnlyList<NationCompetitionRules>      Nations,
    IReadOnlyList<CompetitionBinding>          Competitions,
    IReadOnlyList<string>                      UnreadableMembers)
{
    /// <summary>
    /// Returned when the file does not exist, so callers get empty lists instead of null.
    /// </summary>
    public static CompetitionRuleSet Empty { get; } = new([], [], []);
}

/// <summary>
/// FixtureRulesIndex is null when the stored value is negative, 255 or above int.MaxValue.
/// </summary>
public sealed record CompetitionBinding(
    int                         CompetitionId,
    string?                     Gender,
    int?                        FixtureRulesIndex,
    int?                        Level,
    IReadOnlyList<SquadSelectionRule> SquadRules,
    PermitBlockState            PermitState,
    IReadOnlyList<PermitRule>   PermitRules);
