/*
 * Groups the foreign rules, agreement memberships and nation placements into one immutable record,
 * with a shared empty instance.
 */
namespace FMDatabase;

using System;
using System.Collections.Generic;

public sealed record NationForeignRuleSet(
    IReadOnlyList<NationForeignRule> Rules,
    IReadOnlyList<NationAgreementMembership> Agreements,
    IReadOnlyList<NationPlacement> Placements)
{
    /// <summary>
    /// Created once and reused, with empty arrays, so callers can enumerate every list without null
    /// checks.
    /// </summary>
    public static NationForeignRuleSet Empty { get; } = new(
        Array.Empty<NationForeignRule>(),
        Array.Empty<NationAgreementMembership>(),
        Array.Empty<NationPlacement>());
}
