namespace FMScoring;

/// <summary>
/// One player role in one phase: its attribute keys, its complexity cost and its ability floor.
/// </summary>
public sealed record TeRole(
    TePhase Phase,
    string Name,
    int[] Key,
    int[] Preferable,
    int[] Inverse,
    int ComplexityCost,
    int AbilityFloor);
