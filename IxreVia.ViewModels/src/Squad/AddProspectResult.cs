/*
 * Pairs an add-prospect outcome with a slot label that may be null.
 */
namespace IxreVia.ViewModels.Squad;

public sealed record AddProspectResult(AddProspectOutcome Outcome, string? SlotLabel);
