using IxreVia.Contracts.SeasonReview;

namespace IxreVia.ViewModels.SeasonReview;

/// <summary>
/// Client-side math over the position-match rows the server returns: merging fetched ranges, rolling rows up to
/// players → positions → roles, and laying a position out on the current tactic's pitch (<see cref="Place"/>) or
/// onto a specific home slot (<see cref="HomeSlots"/>). Everything here is a regrouping or a nearest-neighbour over
/// the rows and the tactic's slots.
/// </summary>
public static class PositionBreakdown
{
    private enum Side { Left, Centre, Right }

    /// <summary>
    /// Default pitch position per <c>Appearance.Position</c>: the tactic position key it maps to, whether it's a
    /// left/centre/right role (a left role only matches tactic slots on the left side, and so on), and the default
    /// cell (0–100) used when the tactic has no matching slot.
    /// </summary>
    private static readonly Dictionary<string, (string PositionKey, Side Side, double Left, double Top)> Positions =
        new(StringComparer.Ordinal)
        {
            ["GK"] = ("GK", Side.Centre, 15, 50),
            ["SW"] = ("CB", Side.Centre, 28, 50),
            ["DL"] = ("FB", Side.Left, 38, 14),
            ["DC"] = ("CB", Side.Centre, 38, 50),
            ["DR"] = ("FB", Side.Right, 38, 86),
            ["WBL"] = ("WB", Side.Left, 50, 10),
            ["DM"] = ("DM", Side.Centre, 50, 50),
            ["WBR"] = ("WB", Side.Right, 50, 90),
            ["ML"] = ("W", Side.Left, 61, 14),
            ["MC"] = ("CM", Side.Centre, 61, 50),
            ["MR"] = ("W", Side.Right, 61, 86),
            ["AML"] = ("W", Side.Left, 74, 14),
            ["AMC"] = ("AM", Side.Centre, 74, 50),
            ["AMR"] = ("W", Side.Right, 74, 86),
            ["ST"] = ("ST", Side.Centre, 85, 50),
        };

    private const double WideSplit = 67.5;

    /// <summary>
    /// Unions a fetched range into the filed baseline, the fresh rows winning on a (Date, Home, Away, UniqueId) key,
    /// and re-sorts by <c>(Date, UniqueId)</c>.
    /// </summary>
    public static IReadOnlyList<SeasonPositionMatchDto> Merge(
        IReadOnlyList<SeasonPositionMatchDto>? filed, IReadOnlyList<SeasonPositionMatchDto> fresh)
    {
        var merged = new Dictionary<(DateOnly Date, string Home, string Away, long UniqueId), SeasonPositionMatchDto>();
        foreach (var m in (filed ?? []).Concat(fresh))
        {
            // Fresh rows come after filed ones, so they overwrite on the same key. Duplicates
            // within one set keep the last.
            merged[(m.Date, m.Home, m.Away, m.UniqueId)] = m;
        }
        return [.. merged.Values.OrderBy(m => m.Date).ThenBy(m => m.UniqueId)];
    }

    /// <summary>
    /// Players from raw position matches, grouped by <see cref="SeasonPositionMatchDto.UniqueId"/>. Rows whose
    /// position isn't in <see cref="Positions"/> are skipped. Name comes from <paramref name="nameOf"/>, falling back
    /// to "Player {id}".
    /// </summary>
    public static IReadOnlyList<SeasonPositionPlayerDto> Players(IReadOnlyList<SeasonPositionMatchDto> matches,
        IReadOnlyList<TacticSlot> tactic, Func<long, string?> nameOf)
    {
        var rows = new List<SeasonPositionPlayerDto>();
        // A player whose rows all have unmapped positions is left out entirely.
        foreach (var g in matches.Where(m => Positions.ContainsKey(m.Position)).GroupBy(m => m.UniqueId))
        {
            // Coordinates are scaled to 0–1. Math.Round rounds half to even, so an average of
            // 650.5 becomes 650. Rows with no role still count in the line totals but not in the
            // role list.
            var lines = (from byPos in g.GroupBy(m => m.Position)
                         let placed = Place(byPos.Key, tactic)
                         select new SeasonPositionLineDto(byPos.Key, placed.Left / 100.0, placed.Top / 100.0, placed.Fallback,
                             byPos.Count(), byPos.Count(m => m.Started), byPos.Sum(m => m.Minutes),
                             (int)Math.Round(byPos.Average(m => m.RatingX100)),
                             (from role in byPos.Where(m => m.Role is not null).GroupBy(m => m.Role!)
                              select new SeasonPositionRoleDto(role.Key, role.Count(),
                                  (int)Math.Round(role.Average(m => m.RatingX100))))
                             .OrderByDescending(r => r.Appearances).ThenBy(r => r.Role, StringComparer.Ordinal).ToList()))
                        .OrderByDescending(l => l.Appearances).ThenByDescending(l => l.Minutes).ToList();
            rows.Add(new SeasonPositionPlayerDto(g.Key, nameOf(g.Key) ?? $"Player {g.Key}", lines));
        }
        // CurrentCulture makes name order depend on the user's culture.
        return [.. rows.OrderByDescending(p => p.Appearances).ThenBy(p => p.Name, StringComparer.CurrentCulture)];
    }

    /// <summary>
    /// One player's chosen home slot: his most-played position, claiming the planner's slot when that is one of the
    /// position's candidates, otherwise the least-filled candidate slot (lowest index on ties). Players with a
    /// planner slot are assigned first; the rest go by appearances, then minutes, then id. A position with no
    /// matching slot on the tactic uses the planner's slot when it is on the same side of the goalkeeper split,
    /// otherwise the nearest slot to its default cell. Keyed by <see cref="SeasonPositionMatchDto.UniqueId"/>.
    /// </summary>
    public static IReadOnlyDictionary<long, HomeSlot> HomeSlots(IReadOnlyList<SeasonPositionMatchDto> matches,
        IReadOnlyList<TacticSlot> tactic, IReadOnlyDictionary<long, int>? plannerSlot = null)
    {
        var result = new Dictionary<long, HomeSlot>();
        // Nearest's MinBy and the First over candidates both need at least one slot, so an empty
        // tactic returns no assignments.
        if (tactic.Count == 0)
        {
            return result;
        }

        var filled = new int[tactic.Count];
        // Only each player's single most-played position is assigned. Ties go to more minutes,
        // then the ordinal position name.
        var players = matches.Where(m => Positions.ContainsKey(m.Position))
            .GroupBy(m => m.UniqueId)
            .Select(g => g.GroupBy(m => m.Position)
                .Select(p => (Id: g.Key, Position: p.Key, Appearances: p.Count(), Minutes: p.Sum(m => m.Minutes)))
                .OrderByDescending(p => p.Appearances).ThenByDescending(p => p.Minutes)
                .ThenBy(p => p.Position, StringComparer.Ordinal)
                .First())
            .OrderByDescending(p => p.Appearances).ThenByDescending(p => p.Minutes).ThenBy(p => p.Id)
            .Select(p =>
            {
                var candidates = SlotsFor(p.Position, tactic);
                int? planned = plannerSlot is not null && plannerSlot.TryGetValue(p.Id, out var slot) ? slot : null;
                if (candidates.Count == 0)
                {
                    // A planner slot stands in only when it matches the position on keeper versus
                    // outfield. Otherwise the geometrically nearest slot is the sole candidate.
                    candidates = planned is int chosen &&
                        (tactic[chosen].PositionKey == "GK") == (Positions[p.Position].PositionKey == "GK")
                        ? [chosen]
                        : [Nearest(p.Position, tactic)];
                }
                // A planner slot outside the candidates is ignored rather than forced.
                int? pinned = planned is int kept && candidates.Contains(kept) ? kept : null;
                return (p.Id, p.Position, p.Appearances, p.Minutes, Candidates: candidates, Pinned: pinned);
            })
            .OrderBy(p => p.Pinned is null)
            .ToList();

        // The stable sort on Pinned puts planner-pinned players first, so they claim slots before
        // the fill counts steer anyone else. Within each group the appearances, minutes and id
        // order still holds.
        foreach (var (id, position, appearances, minutes, candidates, pinned) in players)
        {
            // Pinned players take their slot whatever its fill count, so two players can share a
            // slot. Others take the least-filled candidate: with filled = [1, 0, 0] and candidates
            // {0, 2}, slot 2 wins, and an all-equal tie goes to the lowest index.
            var slot = pinned ?? candidates.OrderBy(i => filled[i]).ThenBy(i => i).First();
            filled[slot]++;
            result[id] = new HomeSlot(slot, position, appearances, minutes);
        }
        return result;
    }

    private static List<int> SlotsFor(string position, IReadOnlyList<TacticSlot> tactic)
    {
        var def = Positions[position];
        var slots = Enumerable.Range(0, tactic.Count).Where(i => tactic[i].PositionKey == def.PositionKey &&
            (def.Side == Side.Centre || SideOf(tactic[i].Top) == def.Side)).ToList();
        if (def.PositionKey == "W")
        {
            // ML/MR (Left 61) and AML/AMR (Left 74) share the key "W", so the split at 67.5 keeps
            // midfield wingers off forward wing slots and the reverse. This filter must stay in
            // step with the one in Place.
            var forward = def.Left > WideSplit;
            slots = slots.Where(i => (tactic[i].Left > WideSplit) == forward).ToList();
        }
        return slots;
    }

    private static int Nearest(string position, IReadOnlyList<TacticSlot> tactic)
    {
        var def = Positions[position];
        var keeper = def.PositionKey == "GK";
        // This stops an outfield position landing on the keeper slot, and the reverse. If no slot
        // matches, every slot is eligible.
        var pool = Enumerable.Range(0, tactic.Count).Where(i => (tactic[i].PositionKey == "GK") == keeper).ToList();
        if (pool.Count == 0)
        {
            pool = Enumerable.Range(0, tactic.Count).ToList();
        }
        // Squared distance orders the same as true distance. MinBy keeps the lowest index on ties.
        return pool.MinBy(i => Math.Pow(tactic[i].Left - def.Left, 2) + Math.Pow(tactic[i].Top - def.Top, 2));
    }

    /// <summary>
    /// Places a raw position value on the given tactic's pitch: the average of the tactic slots with its position key,
    /// filtered by left/centre/right; wide ("W") roles also keep only the slots on their own side of
    /// <see cref="WideSplit"/>. The flag is true when the value landed on tactic slots; with no matching slot it falls
    /// back to its default cell from <see cref="Positions"/>, and an unmapped value goes to the pitch centre.
    /// </summary>
    public static (double Left, double Top, bool Fallback) Place(string position,
        IReadOnlyList<TacticSlot> tactic)
    {
        if (!Positions.TryGetValue(position, out var def))
        {
            return (50, 50, false);
        }

        var slots = tactic.Where(s => s.PositionKey == def.PositionKey &&
            (def.Side == Side.Centre || SideOf(s.Top) == def.Side)).ToList();
        if (def.PositionKey is "W")
        {
            var forward = def.Left > WideSplit;
            slots = slots.Where(s => (s.Left > WideSplit) == forward).ToList();
        }

        // With two matching slots at Top 35 and 65, the position lands at 50.
        return slots.Count == 0 ? (def.Left, def.Top, false) : (slots.Average(s => s.Left), slots.Average(s => s.Top), true);
    }

    /// <summary>
    /// A slot at exactly Top 50 counts as centre, so left and right roles never match it.
    /// </summary>
    private static Side SideOf(double top) => top < 50 ? Side.Left : top > 50 ? Side.Right : Side.Centre;

    /// <summary>One tactic slot on the pitch: position key ("CB"/"W") plus its coordinates (0–100).</summary>
    public readonly record struct TacticSlot(string PositionKey, double Left, double Top);

    /// <summary>
    /// One player's chosen slot index on the tactic plus the position it was placed under, with that position's
    /// appearances and minutes.
    /// </summary>
    public readonly record struct HomeSlot(int Slot, string Position, int Appearances, int Minutes);
}
