using System.Collections.Generic;

namespace IxreVia.Contracts.Desktop;

/// <summary>Wire shape for a player build request.</summary>
public sealed record PlayerBuildWireRequest(
    string Position,
    string Role,
    int PotentialAbility,
    double TargetRoleScore100,
    double? TargetMatchEngineScore100,
    IReadOnlyDictionary<string, int> CurrentAttributes,
    int CurrentAbility,
    int Age,
    string Maturity,
    int? PositionFamiliarity,
    int? Professionalism,
    int? Ambition,
    string? MatchEnginePositionKey,
    int? Seed);
