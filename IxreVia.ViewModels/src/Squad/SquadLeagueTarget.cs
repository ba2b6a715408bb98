/*
 * Names the best transfer candidate for a position and its effective CA.
 */
namespace IxreVia.ViewModels.Squad;

public sealed record SquadLeagueTarget(string PlayerName, int EffectiveCa);
