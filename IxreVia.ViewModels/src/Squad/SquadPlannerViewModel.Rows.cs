/*
 * Builds a per-position ability ring for a squad slot and keeps the shortlist and transfer target
 * rows in step with the career save. AbilityRing turns current and peak perspective scores into a
 * ring with a text basis and a league rank. RefreshShortlistsAsync reads shortlisted ids, reads
 * rows only for ids not yet cached, and replaces ShortlistPlayers sorted by name, with a flag that
 * blocks overlapping refreshes. MarkMonitoringAsync places a monitored player into a transfer row,
 * then refreshes the display, saves and raises target changes in that order.
 */
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;
using IxreVia.Contracts.Squad;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadPlannerViewModel : PageViewModel
{
    private SquadAbilityRing AbilityRing(SquadPositionOption position, bool familiar, SquadPerspectiveScoresDto? reading,
        SquadPerspectiveScoresDto? peak, IReadOnlyList<SquadPositionOption> positions, SquadPlannerViewModel planner, SquadSlot slot)
    {
        var now = ScoreFor(reading, position);
        var proj = peak is null ? null : ScoreFor(peak, position);
        // With a single position the ring carries an empty key.
        var key = positions.Count > 1 ? position.Key : string.Empty;
        // The peak figure is added only when both scores exist and the peak is strictly higher
        // than the current score.
        var basis = $"Effective CA at {position.DisplayName}{(familiar ? " once retrained" : string.Empty)}: {now?.ToString() ?? "not calibrated"}" +
            (proj is not null && now is not null && proj > now ? $", {proj} at his projected peak" : string.Empty);
        // The display figure is null unless the figures are non-cheat.
        var display = planner.Figures.IsNonCheat ? planner.Figures.EffectiveCa(now, position.Key) : null;
        var league = slot.LeagueSpreads?.GetValueOrDefault(position.Key);
        if (league is not null && now is { } value)
        {
            // Only other clubs strictly above our value push the rank down, so ties share a place:
            // rivals at 150, 140 and 140 against our 140 give rank 2.
            var rank = league.Clubs.Count(c => !c.IsOurs && c.EffectiveCa > value) + 1;
            // 11, 12 and 13 (also 111 to 113) take "th"; otherwise the last digit decides, so 21
            // gives "21st" and 102 gives "102nd".
            var suffix = rank % 100 is 11 or 12 or 13 ? "th" : (rank % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
            basis += $". {rank}{suffix} best in the league against the other clubs (green is the top {SquadAbilityRing.GreenRank}); " +
                $"league median {league.MedianText}, best {league.Top.EffectiveCa}";
        }
        return new(now, proj, key, basis, display, SquadAbilityRing.LeagueTone(now, league));
    }

    /// <summary>Read the shortlisted ids, read rows only for those not kept yet, then publish the list sorted by name.
    /// A shortlist that cannot be read keeps the current list.</summary>
    public async Task RefreshShortlistsAsync(CareerHandle career)
    {
        if (IsLoading || _refreshingShortlists || !career.IsReady)
        {
            return;
        }

        _refreshingShortlists = true;
        try
        {
            var (unlocked, inSave) = await ReadShortlistIdsAsync(career.Key);
            // Ids already held in _byUniqueId are left out, and duplicate ids collapse to one.
            var wanted = unlocked.Where(id => !_byUniqueId.ContainsKey(id)).Distinct().ToList();
            var wantedSet = wanted.ToHashSet();
            // The counts match and every shown player is wanted with the same folder flag, so
            // nothing needs publishing.
            if (wanted.Count == ShortlistPlayers.Count && ShortlistPlayers.All(p => wantedSet.Contains(p.UniqueId) &&
                p.OnlyInShortlistFolder == !inSave.Contains(p.UniqueId)))
            {
                return; // every id and its presence in the save are unchanged
            }

            // Only ids absent from the shortlist cache are read from the gateway.
            var missing = wanted.Where(id => !_shortlistByUniqueId.ContainsKey(id)).ToList();
            var (rows, scores) = await ReadRowsAndScoresAsync(career.Key, missing);
            // The awaits may have let a load or save run, so the state is checked again before
            // anything is written.
            if (IsLoading || !career.IsSameData(_loaded))
            {
                return; // a save ran while reading - its rows and ids are the new version
            }

            foreach (var id in missing)
            {
                // An id missing either its row or its score is not cached, so it is left out of
                // the published list.
                if (rows.TryGetValue(id, out var row) && scores.TryGetValue(id, out var score))
                {
                    _shortlistByUniqueId[id] = SquadPlannerPlayer.FromShortlist(row, score);
                }
            }

            var result = new List<SquadPlannerPlayer>(wanted.Count);
            foreach (var id in wanted)
            {
                if (_shortlistByUniqueId.GetValueOrDefault(id) is { } p)
                {
                    // A copy is made only when the folder flag changed, and the cache takes it so
                    // the next comparison matches.
                    var highlight = p.OnlyInShortlistFolder == !inSave.Contains(id)
                        ? p
                        : p with { OnlyInShortlistFolder = !inSave.Contains(id) };
                    _shortlistByUniqueId[id] = highlight;
                    result.Add(highlight);
                }
            }
            ShortlistPlayers = result.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (GatewayException)
        {
            // A shortlist that cannot be read leaves the current lists in place; the next refresh may succeed.
        }
        finally
        {
            _refreshingShortlists = false;
        }
    }

    /// <summary>Put a monitored player into a transfer row of his slot: a target row that already names him takes the
    /// row's previous player, otherwise that player goes back to the slot's monitoring list.</summary>
    public async Task MarkMonitoringAsync(long uniqueId, SquadSlotEntry row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Non-transfer rows, rows without a slot and rows already holding this player are ignored.
        if (!row.IsTransfer || SlotFor(row) is not { } slot || row.Player?.UniqueId == uniqueId)
        {
            return;
        }

        var named = slot.TargetEntries.FirstOrDefault(e => e.Player?.UniqueId == uniqueId);
        var player = named?.Player ??
            slot.NowMonitoring.Concat(slot.YouthMonitoring).FirstOrDefault(p => p.UniqueId == uniqueId);
        if (player is null)
        {
            return;
        }

        // The player leaves the monitoring lists before he takes the row, so he never appears in
        // both.
        StopMonitoring(slot, uniqueId);
        var tier = row.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now;
        var displaced = row.Player;
        if (named is not null)
        {
            // A target row that already named him takes the row's previous player, which is a
            // swap.
            named.Player = displaced;
            named.IsFutureSeason = false;
            named.IsProspect = false;
        }
        else if (displaced is not null && !slot.MonitoringFor(tier).Any(p => p.UniqueId == displaced.UniqueId))
        {
            // The displaced player returns to monitoring for the row's tier unless he is already
            // listed there.
            slot.MonitoringFor(tier).Add(displaced);
        }

        row.Player = player;
        row.IsManual = true;
        row.IsFutureSeason = false;
        row.IsProspect = false;
        // A swap that left the other row empty closes the gap in that tier's target rows.
        if (named is not null && named.Player is null)
        {
            CompactTargetRows(slot, named.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }

        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }
}
