using System.Collections.Generic;

namespace IxreVia.Contracts.Desktop;

/// <summary>Wire shape for a legend build request.</summary>
public sealed record LegendBuildWireRequest(
    string Position,
    string Role,
    IReadOnlyDictionary<string, int> LegendAttributes,
    int LegendCurrentAbility,
    int LegendPotentialAbility,
    int LegendAge,
    string Maturity,
    IReadOnlyDictionary<string, int> CurrentAttributes,
    int YouthAge,
    int? TargetCurrentAbility,
    int? Professionalism,
    int? Ambition,
    string? MatchEnginePositionKey,
    int? Seed);
