/*
 * Immutable record holding one intake candidate's identity, nation, birth date, ability ratings
 * and integer lists for attributes, positions and personality, plus string summaries.
 */
namespace IxreVia.Contracts.Intake;

/// <summary>
/// Uid, HeightCm and TraitMask are nullable and may be absent.
/// </summary>
public sealed record IntakeCandidateDto(
    int Slot,
    uint? Uid,
    string Name,
    uint FirstNameId,
    uint SurnameId,
    int NationId,
    string Nation,
    int BirthYear,
    int BirthDayOfYear,
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyList<int> Attributes,
    IReadOnlyList<int> Positions,
    IReadOnlyList<int> Personality,
    int? HeightCm,
    ulong? TraitMask,
    string PositionSummary,
    bool IsGoalkeeper,
    IReadOnlyList<string> Standouts);
