/*
 * Bundles every rule list for one nation, gender and member value: fixture, squad-selection,
 * max-player and permit rules, plus a permit block state.
 */
using System.Collections.Generic;

namespace FMDatabase.EllaDex;

public sealed record NationCompetitionRules(
    int NationId,
    string Gender,
    string Member,
    IReadOnlyList<FixtureRuleEntry> FixtureRules,
    IReadOnlyList<SquadSelectionRule> SquadRules,
    IReadOnlyList<MaxPlayerRule> MaxPlayerRules,
    PermitBlockState PermitState,
    IReadOnlyList<PermitRule> PermitRules);
