/*
 * Immutable record of a name, abilities and attributes; Positions defaults to null and NationCode
 * to 0.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

public sealed record IntakeOriginal(
    string Name,
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyList<int> Attributes,
    IReadOnlyList<int>? Positions = null,
    int NationCode = 0);
