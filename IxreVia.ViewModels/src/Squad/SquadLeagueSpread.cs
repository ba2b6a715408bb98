/*
 * Derives rankings, a median and a transfer target from one league's best effective CA per club at
 * a single position. FromLeague builds one spread per known position and sorts the clubs best
 * first, which Top, Bottom, Median and both ranks rely on. WithTargets returns a copy with the
 * best transfer candidate.
 */
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;

namespace IxreVia.ViewModels.Squad;

public sealed record SquadLeagueSpread(string LeagueName, SquadPositionOption Position,
    IReadOnlyList<SquadLeagueClub> Clubs)
{
    /// <summary>
    /// Top and Bottom assume a non-empty list sorted best first, as FromLeague builds it.
    /// </summary>
    public SquadLeagueClub Top => Clubs[0];
    public SquadLeagueClub Bottom => Clubs[^1];
    /// <summary>
    /// This is the middle value of the sorted list: for CAs 150, 140, 130 and 120 it averages 140
    /// and 130 into 135.
    /// </summary>
    public double Median => Clubs.Count % 2 == 1
        ? Clubs[Clubs.Count / 2].EffectiveCa
        : (Clubs[Clubs.Count / 2 - 1].EffectiveCa + Clubs[Clubs.Count / 2].EffectiveCa) / 2.0;

    // One decimal only when the median falls between two clubs, a whole number otherwise.
    public string MedianText => Median % 1 == 0
        ? Median.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : Median.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// With CAs 150, 140 and 140 and ours at 140, OurRank is 2, so tied clubs share a rank.
    /// </summary>
    public SquadLeagueClub? Ours => Clubs.FirstOrDefault(c => c.IsOurs);

    // One more than the clubs at a higher effective CA than ours.
    public int? OurRank => Ours is SquadLeagueClub us
        ? Clubs.Count(c => c.EffectiveCa > us.EffectiveCa) + 1
        : null;

    public SquadLeagueTarget? Target { get; init; }
    public FigureFormat Figures { get; init; } = FigureFormat.Full;

    public string Figure(double effectiveCa) => SquadFormat.EffectiveCaText(effectiveCa, Position.Key, Figures);

    // One more than the other clubs at a higher effective CA than the target.
    public int? TargetRank => Target is SquadLeagueTarget t
        ? Clubs.Count(c => !c.IsOurs && c.EffectiveCa > t.EffectiveCa) + 1
        : null;

    // The highest current-season figure among the transfer rows for this position, kept
    // only when it beats ours.
    public SquadLeagueSpread WithTargets(IEnumerable<SquadSlotEntry> transferRows)
    {
        // Drops null entries, rows without a player, future-season rows and players with no CA at
        // this position; if none remain, the default tuple has a null Ca.
        var best = transferRows
            .Where(e => e is not null && e.Player is not null && !e.IsFutureSeason)
            .Select(e => (Name: e.Player!.Name, Ca: SquadScoring.EffectiveCa(e.Player.Perspective(false), Position)))
            .Where(t => t.Ca is not null)
            .OrderByDescending(t => t.Ca)
            .FirstOrDefault();

        // Without our club any candidate beats int.MinValue, and a tie with ours clears the
        // target.
        return best.Ca is int ca && ca > (Ours?.EffectiveCa ?? int.MinValue)
            ? this with { Target = new SquadLeagueTarget(best.Name, ca) }
            : this with { Target = null };
    }

    /// <summary>
    /// Unknown position keys are dropped, and equal CAs sort by club name ignoring case.
    /// </summary>
    public static IReadOnlyDictionary<string, SquadLeagueSpread> FromLeague(LeagueEffectiveCaDto league) =>
        league.Best.GroupBy(b => b.PositionKey, StringComparer.Ordinal)
            .Select(position => (Key: position.Key,
                Option: SquadPositions.All.FirstOrDefault(p => p.Key == position.Key),
                Clubs: position.OrderByDescending(b => b.EffectiveCa)
                    .ThenBy(b => b.ClubName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(b => new SquadLeagueClub(b.ClubId, b.ClubName, b.UniqueId, b.PlayerName, b.EffectiveCa,
                        b.ClubId == league.ClubId))
                    .ToList()))
            .Where(p => p.Option is not null)
            .ToDictionary(p => p.Option!.Key, p => new SquadLeagueSpread(league.DivisionName, p.Option!, p.Clubs), StringComparer.Ordinal);
}
