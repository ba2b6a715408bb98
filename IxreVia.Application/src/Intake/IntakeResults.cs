/*
 * Immutable records for the outcome of a coaching or reroll intake step, carrying attributes,
 * current ability and the intake choice.
 */
using IxreVia.Contracts.Instructions;

namespace IxreVia.Application.Intake;

public sealed record IntakeCoachingResult(
    int[] Attributes,
    int CurrentAbility,
    int Raised,
    string Note,
    IntakeChoiceDto Choice);

public sealed record IntakeRerollResult(
    int[] Attributes,
    int CurrentAbility,
    int PotentialAbility,
    int[] Personality,
    IntakeChoiceDto Choice);
