namespace FMScoring;

/// <summary>One squad member's inputs to <see cref="SquadFitHierarchy.Influence"/>.</summary>
/// <param name="Person">Carries <c>Uid</c>, <c>Caps</c>, <c>PrimaryNation</c>, <c>YearsAtClub</c>.</param>
/// <param name="SquadStatus">The <c>PLAYER_IN_SQUAD</c> value (1..22); null or out of range scores
/// no status points.</param>
/// <param name="CurrentAbility">0..200; scaled <c>/2 - 10</c> and clamped to 1..100 before use.</param>
/// <param name="Reputation"><c>0</c> skips the reputation term and the reputation average.</param>
public sealed record HierarchyInputs(
    SquadFitPerson Person,
    int? SquadStatus,
    int CurrentAbility,
    int Reputation);
