/*
 * Ranks a league's clubs by average effective CA across a set of squad slots and derives suggested
 * minimums from that ranking. From turns per-position spreads into one team per club, sorted best
 * first, which Best, Fourth, Median and Summary rely on.
 */
namespace IxreVia.ViewModels.Squad;

public sealed record SquadLeagueTeams(string LeagueName,
    IReadOnlyList<SquadLeagueTeam> Teams)
{
    public SquadLeagueTeam Best => Teams[0];
    /// <summary>
    /// Fourth falls back to the last team when fewer than four exist, so with two teams it is the
    /// second.
    /// </summary>
    public SquadLeagueTeam Fourth => Teams[Math.Min(3, Teams.Count - 1)];
    public double Median => Teams.Count % 2 == 1
        ? Teams[Teams.Count / 2].Average
        : (Teams[Teams.Count / 2 - 1].Average + Teams[Teams.Count / 2].Average) / 2.0;

    /// <summary>
    /// Math.Round rounds halves to even by default, so 142.5 gives 142.
    /// </summary>
    public (int Min, int Standard) Defaults => ((int)Math.Round(Fourth.Average), (int)Math.Round(Median));

    public string Summary
    {
        get
        {
            string text =
                $"{LeagueName}, team average effective CA: best {Best.Average:0} ({Best.ClubName}), 4th {Fourth.Average:0} ({Fourth.ClubName}), " +
                $"median {Median:0}.";
            SquadLeagueTeam? ours = Teams.FirstOrDefault(t => t.IsOurs);

            // Our place is one plus the index of our team in the sorted list.
            return text + (ours is null ? string.Empty : $" Yours {ours.Average:0}, {Teams.ToList().IndexOf(ours) + 1} of {Teams.Count}.") +
                " The minimums start at the 4th and the median.";
        }
    }

    // One entry per club, ordered by its average over the given slots, best first.
    public static SquadLeagueTeams? From(
        IReadOnlyDictionary<string, SquadLeagueSpread> spreads,
        IEnumerable<IReadOnlyList<string>> slotPositions)
    {
        // Null or empty spreads give null here, and slots that match none of the spreads give null
        // at the end.
        if (spreads is null || spreads.Count == 0)
        {
            return null;
        }

        // Keyed by club id: each slot adds the club's average there, and the name comes
        // from whichever slot reported the club first.
        Dictionary<long, (string Name, bool IsOurs, double Sum, int Count)> byClub = [];
        // Within a slot, a club's CAs across its positions are averaged first. A club at 130 and
        // 150 in one slot and 140 in another ends at (140 + 140) / 2 = 140, and slots without the
        // club don't count toward its average.
        foreach (IReadOnlyList<string> keys in slotPositions)
        {
            IEnumerable<IGrouping<long, SquadLeagueClub>> clubs = keys
                .Select(key => spreads.GetValueOrDefault(key))
                .OfType<SquadLeagueSpread>()
                .ToList()
                .SelectMany(l => l.Clubs)
                .GroupBy(c => c.ClubId);

            foreach (IGrouping<long, SquadLeagueClub> club in clubs)
            {
                double ca = club.Average(c => c.EffectiveCa);
                SquadLeagueClub first = club.First();
                (string Name, bool IsOurs, double Sum, int Count) current = byClub.GetValueOrDefault(
                    club.Key, (first.ClubName, first.IsOurs, 0, 0));

                byClub[club.Key] = (current.Name, current.IsOurs, current.Sum + ca, current.Count + 1);
            }
        }


        List<SquadLeagueTeam> teams = byClub.Values
            .Where(s => s.Count > 0)
            .Select(s => new SquadLeagueTeam(s.Name, s.Sum / s.Count, s.IsOurs))
            .OrderByDescending(t => t.Average)
            .ThenBy(t => t.ClubName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return teams.Count == 0 ? null : new SquadLeagueTeams(spreads.Values.First().LeagueName, teams);
    }
}
