/*
 * Result record for one slot index, with an overall range and four component results.
 */
namespace FMScoring;

public sealed record TeResult(int SlotIndex, TeRange Overall, TeAbility Ability, TeBuyIn BuyIn, TeUnderstanding Understanding,
  TeNextMatch NextMatch);
