/*
 * Record pairing a band and league band with share, league name and season.
 */
namespace FMScoring;

public readonly record struct LeagueSpell(int Band, int LeagueBand, double Share, string LeagueName, int Season, bool Logged = false);
