/*
 * Immutable record pairing a JoinInterestKind value with a name string, compared by value.
 */
namespace IxreVia.ViewModels.Players;

using IxreVia.Contracts;

public sealed record JoinInterestKindChoice(JoinInterestKind Kind, string Name);
