/*
 * Immutable records carry one intake player's edit, with identity, birth date, abilities, several
 * integer lists, nullable optional fields and a list of choices, each with kind, summary and
 * details.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Instructions;

public sealed record IntakeEditDto(
    uint Uid,
    int Slot,
    string Name,
    int BirthYear,
    int BirthDayOfYear,
    int CurrentAbility,
    int PotentialAbility,
    IReadOnlyList<int> Attributes,
    IReadOnlyList<int> Positions,
    IReadOnlyList<int> Personality,
    int? Determination,
    int? ImportantMatches,
    int? HeightCm,
    ulong? TraitMask,
    int? NationId,
    uint? RenameFirstNameId,
    uint? RenameSurnameId,
    IReadOnlyList<IntakeChoiceDto> Choices,
    string Legend);

/// <summary>
/// Legend defaults to null, so callers may omit it when building a choice.
/// </summary>
public sealed record IntakeChoiceDto(
    string Kind,
    string Summary,
    IReadOnlyList<string> Details,
    string? Legend = null);
