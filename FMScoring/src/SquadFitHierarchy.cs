namespace FMScoring;

/// <summary>
/// Weighted influence of each squad member and the team-hierarchy tiers built from it. Squad
/// context, so batch-only.
/// </summary>
public static class SquadFitHierarchy
{
    /// <summary>Influence points per year at the club, counted up to five years.</summary>
    public const int PointsPerYear = 175;

    /// <summary>The most team leaders named from the hierarchy.</summary>
    public const int MaxTeamLeaders = 3;

    /// <summary>Status points, indexed <c>PLAYER_IN_SQUAD - 1</c> for the 1..22 statuses.</summary>
    private static readonly int[] StatusPoints =
        [50, 45, 40, 35, 35, 35, 30, 30, 25, 20, 20, 20, 15, 10, 40, 35, 35, 35, 35, 35, 25, 5];

    /// <param name="squad">The scored squad, in any order.</param>
    /// <param name="context">The team-wide inputs.</param>
    /// <param name="pointsPerYear">Default <see cref="PointsPerYear"/>.</param>
    /// <returns>Influence per <paramref name="squad"/> entry, same order.</returns>
    public static IReadOnlyList<int> Influence(
        IReadOnlyList<HierarchyInputs> squad, SquadFitContext context, int pointsPerYear = PointsPerYear)
    {
        ArgumentNullException.ThrowIfNull(squad);
        ArgumentNullException.ThrowIfNull(context);
        // Returning here keeps Average below from throwing on an empty sequence.
        if (squad.Count == 0) return [];

        // The scaled ability is computed once: the average and the per-player term both need it.
        var ability = squad.Select(p => Math.Clamp(p.CurrentAbility / 2 - 10, 1, 100)).ToArray();

        // 'Math.Max(1, ...)' guards both divisors; only players with a reputation count towards
        // the reputation average.
        var averageAbility = Math.Max(1d, ability.Average());
        // With no reputations at all, the average falls back to 1.
        var averageRep = Math.Max(1d, squad.Where(p => p.Reputation > 0).Select(p => (double)p.Reputation).DefaultIfEmpty(1).Average());

        // Squad members per primary nation.
        var teamNations = squad.Select(p => p.Person.PrimaryNation).ToLookup(n => n);
        // Uids must be unique, because ToDictionary throws on a repeated one.
        var byUid = squad.ToDictionary(p => p.Person.Uid);

        var influence = new int[squad.Count];
        for (var i = 0; i < squad.Count; i++)
        {
            var p = squad[i];
            var total = 0;

            // Squad status.
            if (p.SquadStatus is { } status && status is >= 1 and <= 22)
                total += 8 * StatusPoints[status - 1];

            // Ability vs. squad average.
            total += (int)(14 * ability[i] / averageAbility * 200);

            // Relationships: reputations of everyone this player likes minus everyone he
            // dislikes, each pair clamped to ±1.
            var score = 0d;
            foreach (var other in squad)
            {
                if (other.Person.Uid == p.Person.Uid) continue;
                var state = context.Likes(p.Person.Uid, other.Person.Uid)
                    - context.Dislikes(p.Person.Uid, other.Person.Uid);
                // Likes minus dislikes is divided by 50 and clamped, so a net 25 adds half the
                // other player's reputation and a net of 50 or more adds all of it.
                if (state != 0) score += Math.Clamp(state / 50d, -1, 1) * byUid[other.Person.Uid].Reputation;
            }

            total += (int)(15 * score / 1000);

            // Home nation, then home region, plus team-mates from the same nation.
            var nation = p.Person.PrimaryNation;
            var homegrown = nation == context.HomeNationId ? 50
                : context.RegionOf(nation) == context.RegionOf(context.HomeNationId) ? 40
                : 0;
            // The lookup counts this player too, hence the minus one; a lone home-nation player
            // adds 7 * 50 = 350.
            total += 7 * (homegrown + teamNations[nation].Count() - 1);

            // International caps, from ten caps on.
            if (p.Person.Caps >= 10)
                total += 12 * Math.Min(2000, p.Person.Caps);

            // Reputation relative to the squad average, clamped.
            if (p.Reputation > 0)
                total += (int)(1500 * Math.Clamp(p.Reputation / averageRep, 0.5, 1.5));

            // Years at the club, up to five.
            total += (int)(pointsPerYear * Math.Min(5, p.Person.YearsAtClub));

            influence[i] = total;
        }

        return influence;
    }

    /// <summary>Cuts the influence ranking into tiers: the top three (at most) in tier 0, then
    /// 9/33 and 13/33 of the squad in tiers 1 and 2, the remainder in tier 3.</summary>
    /// <returns>The tier per <paramref name="influence"/> entry; ties take input order.</returns>
    public static IReadOnlyList<int> Tiers(IReadOnlyList<int> influence)
    {
        ArgumentNullException.ThrowIfNull(influence);
        var n = influence.Count;
        var tier0 = Math.Min(3, n);
        // For 33 players the bounds are 3, 12 and 25, leaving 8 in tier 3. In small squads the
        // bounds can pass n, and the ranks then never reach the later tiers.
        var tier1 = tier0 + (int)Math.Round(n * 9.0 / 33);
        var tier2 = tier1 + (int)Math.Round(n * 13.0 / 33);

        var rankTier = new int[n];
        // OrderByDescending is stable, so equal influence keeps input order.
        var order = Enumerable.Range(0, n).OrderByDescending(i => influence[i]).ToArray();
        for (var rank = 0; rank < n; rank++)
        {
            var tier = rank < tier0 ? 0
                : rank < tier1 ? 1
                : rank < tier2 ? 2
                : 3;
            rankTier[order[rank]] = tier;
        }
        return rankTier;
    }
}
