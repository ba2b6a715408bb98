/*
 * Immutable request carrying a Uid and an optional Slot, which defaults to null.
 */
namespace IxreVia.Contracts.Intake;

public sealed record IntakeCoachRequest(uint Uid, int? Slot = null);
