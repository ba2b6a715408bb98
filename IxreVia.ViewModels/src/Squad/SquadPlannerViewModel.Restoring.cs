using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <summary>The squad planner page.</summary>
public sealed partial class SquadPlannerViewModel : PageViewModel
{
    /// <summary>Reads the squad, the shortlist folder and any remaining targets,
    /// each with its current and projected scores.</summary>
    private async Task<(List<SquadPlannerPlayer> Squad, List<SquadPlannerPlayer> Shortlisted, List<SquadPlannerPlayer> Unlisted)>
        ReadPlayersAsync(string careerKey, SquadDto squad, IReadOnlyList<long> targetIds) {
        var squadIds = squad.Players.Select(p => p.UniqueId).Distinct().ToList();
        IReadOnlyList<long> shortlisted;
        IReadOnlySet<long> inSave;
        try {
            // The identities already resolved for the shortlist folder.
            (shortlisted, inSave) = await ReadShortlistIdsAsync(careerKey);
        } catch (GatewayException) {
            // Without the folder, only the document's targets are read.
            shortlisted = [];
            inSave = new HashSet<long>();
        }

        // Squad members are left out of the folder, and targets already in the
        // folder are not read twice.
        var atClub = squadIds.ToHashSet();
        var listedIds = shortlisted.Where(id => !atClub.Contains(id)).Distinct().ToList();
        var listedSet = listedIds.ToHashSet();
        var unlistedTargets = targetIds.Where(id => !atClub.Contains(id) && !listedSet.Contains(id))
                                       .Distinct().ToList();

        // The three lists are disjoint, so no identity is requested twice. When all are empty, no
        // request is made.
        var allIds = squadIds.Concat(listedIds).Concat(unlistedTargets).ToList();
        if (allIds.Count == 0)
            return ([], [], []);

        var (rows, scores) = await ReadRowsAndScoresAsync(careerKey, allIds);

        var bySquad = squad.Players.GroupBy(p => p.UniqueId).ToDictionary(g => g.Key, g => g.First());
        var squadOut = new List<SquadPlannerPlayer>(squadIds.Count);
        // A squad player lacking a row, a member entry or scores is left out.
        foreach (var id in squadIds)
            if (rows.TryGetValue(id, out var row) && bySquad.TryGetValue(id, out var member)
                && scores.TryGetValue(id, out var s))
                squadOut.Add(new SquadPlannerPlayer(member, row, s));

        // Order the folder by name.
        var listedOut = listedIds.Where(id => rows.ContainsKey(id) && scores.ContainsKey(id))
            .Select(id => SquadPlannerPlayer.FromShortlist(rows[id], scores[id])
                          with { OnlyInShortlistFolder = !inSave.Contains(id) })
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Unlike the folder, targets keep the order of targetIds.
        var targetsOut = unlistedTargets.Where(id => rows.ContainsKey(id) && scores.ContainsKey(id))
            .Select(id => SquadPlannerPlayer.FromShortlist(rows[id], scores[id])).ToList();

        return (squadOut, listedOut, targetsOut);
    }

    /// <summary>The shortlisted identities, and which of them are also in the save's own list.</summary>
    private async Task<(IReadOnlyList<long> Listed, IReadOnlySet<long> InSave)>
        ReadShortlistIdsAsync(string careerKey) {
        // A player in the first result but not in the second is flagged OnlyInShortlistFolder by
        // ReadPlayersAsync.
        var listed = await gateway.ShortlistedPlayerIdsAsync(careerKey, true);
        var inSave = (await gateway.ShortlistedPlayerIdsAsync(careerKey, false)).ToHashSet();
        return (listed, inSave);
    }

    /// <summary>Searches and scores the players in batches of 500. Rows and scores
    /// come back keyed by UniqueID.</summary>
    private async Task<(Dictionary<long, PlayerRow> Rows, Dictionary<long, SquadPlayerScoresDto> Scores)>
        ReadRowsAndScoresAsync(string careerKey, IReadOnlyList<long> ids) {
        var rows = new Dictionary<long, PlayerRow>(ids.Count);
        var scores = new Dictionary<long, SquadPlayerScoresDto>(ids.Count);
        // Each request asks for as many rows as the chunk holds, so one page covers the chunk. For
        // example, 1,203 ids make three requests of 500, 500 and 203.
        foreach (var chunk in ids.Chunk(500)) {
            var r = await gateway.SearchPlayersAsync(careerKey,
                new PlayerSearchRequest(new PlayerFilter { UniqueIds = chunk }, [], 0, chunk.Length, RowColumns));
            foreach (var row in r.Rows)
                rows[row.UniqueId] = row;
            var s = await gateway.SquadScoresAsync(careerKey, chunk);
            foreach (var p in s.Players) {
                scores[p.UniqueId] = p;
                // This only ever sets the flag, so one projected player in any chunk keeps it
                // true.
                HasProjection |= p.Future.IsProjected;
            }
        }
        return (rows, scores);
    }

    /// <summary>An empty slot of the formation, with both phases seeded with the
    /// same position and geometry.</summary>
    private static SquadSlot BuildSlot(string label, string positionTypeName, double left, double top, int index) {
        // For example, label "CB" with index 2 gives the key "CB2".
        string key = $"{label}{index}";
        var slot = new SquadSlot {
            SlotKey = key,
            Label = label,
            NowEntries = BuildEntries(key, isFuture: false),
            NextEntries = BuildEntries(key, isFuture: true),
            TransferEntries = new(BuildEntries(key, isFuture: false, isTransfer: true)),
            YouthTargetEntries = new(BuildEntries(key, isFuture: false, isTransfer: true, isYouthTarget: true)),
        };
        slot.SetPosition(ScoringPhase.InPossession, positionTypeName);
        slot.SetPosition(ScoringPhase.OutOfPossession, positionTypeName);
        slot.SetGeometry(ScoringPhase.InPossession, left, top);
        slot.SetGeometry(ScoringPhase.OutOfPossession, left, top);
        return slot;
    }

    /// <summary>The two entries of one row of a slot.</summary>
    private static IReadOnlyList<SquadSlotEntry> BuildEntries(string slotKey, bool isFuture,
                                                              bool isTransfer = false,
                                                              bool isYouthTarget = false)
        => Enumerable.Range(0, 2).Select(i => new SquadSlotEntry {
            SlotKey = slotKey, IsFuture = isFuture, IsTransfer = isTransfer,
            IsYouthTarget = isYouthTarget, Index = i,
        }).ToList();

    /// <summary>Trims or pads a slot's target rows for the tier to exactly two.</summary>
    private static void SizeTargetRows(SquadSlot slot, ProfileTier tier) {
        // The rows are changed in place. Trimming from the end keeps the first two.
        var rows = slot.TargetsFor(tier);
        while (rows.Count > 2)
            rows.RemoveAt(rows.Count - 1);
        while (rows.Count < 2)
            slot.AddTargetRow(tier);
    }

    /// <summary>A missing or damaged document is no plan at all, not an error to
    /// the user: the page simply starts from the template, empty.</summary>
    private static SquadPlannerDocument Parse(string json) {
        if (string.IsNullOrWhiteSpace(json))
            return new();
        try {
            // A document of just "null" deserializes to null and also becomes an empty plan.
            return JsonSerializer.Deserialize<SquadPlannerDocument>(json, DocumentJson) ?? new();
        } catch (JsonException) {
            return new();
        }
    }

    private static string Serialize(SquadPlannerDocument document)
        => JsonSerializer.Serialize(document, DocumentJson);

    /// <summary>The state that holds across all slots, restored before the slots are.</summary>
    private void ApplyShared(SquadPlannerDocument document) {
        _knownPlayers = _byUniqueId.Keys.ToHashSet();

        Columns = AbilityColumns(Figures);
        // Each column falls back to its default on its own, so an unknown first column still keeps
        // a valid saved second one.
        TransferColumns = new SquadStatColumnPair(
            SquadStatColumns.Find(document.Columns?.TransferFirst) ?? SquadStatColumns.TransferDefault.First,
            SquadStatColumns.Find(document.Columns?.TransferSecond) ?? SquadStatColumns.TransferDefault.Second);

        PeakChartIncludesTargets = document.PeakChartIncludesTargets;
    }

    /// <summary>Records the targets that have signed since, clears saved picks that
    /// no longer apply, then lays the saved slots over the template.</summary>
    private void ApplySlots(List<SquadPlannerSlotState> slots) {
        var current = _byUniqueId.Keys.ToHashSet();
        _signedTargets.Clear();

        // Saved entries are changed in place, so this must run before AssignSlotPlayers reads
        // them. Entries without a player are skipped.
        foreach (var (sk, e) in slots.SelectMany(s => s.Entries.Select(e => (s.SlotKey, e)))) {
            if (e.UniqueId is not { } uid)
                continue;
            // A target now at the club is recorded and placed later. A target pick
            // stays while it is in the folder and not at the club; any other pick
            // stays while the player is at the club.
            if (e.IsTransfer && current.Contains(uid))
                _signedTargets.Add(new SignedTarget(sk, uid, e.IsYouthTarget));
            // A signed target fails this test because he is now at the club. His transfer pick is
            // cleared and PlaceSignedTargets places him again.
            bool paces = e.IsTransfer
                ? _shortlistByUniqueId.ContainsKey(uid) && !current.Contains(uid)
                : current.Contains(uid);
            if (paces)
                continue;
            e.UniqueId = null;
            // Only "now" squad entries go back to automatic. Future and transfer entries stay
            // manual but empty.
            if (!e.IsFuture && !e.IsTransfer)
                e.IsManual = false;
        }

        // A monitoring target that has signed since, or left the folder, is no longer on a list.
        foreach (var state in slots) {
            // What stays is a folder player who is not at the club.
            state.NowMonitoring.RemoveAll(uid => current.Contains(uid) || !_shortlistByUniqueId.ContainsKey(uid));
            state.YouthMonitoring.RemoveAll(uid => current.Contains(uid) || !_shortlistByUniqueId.ContainsKey(uid));
        }

        // If a slot key is saved twice, the first wins. ToDictionary alone would throw on the
        // duplicate.
        var bySlot = slots.DistinctBy(s => s.SlotKey).ToDictionary(s => s.SlotKey, StringComparer.Ordinal);
        _unprofiled.Clear();

        // Zip stops at the shorter sequence. Saved states whose key matches no slot are ignored.
        foreach (var (slot, (label, positionTypeName, left, top)) in Slots.Zip(FormationTemplate)) {
            bySlot.TryGetValue(slot.SlotKey, out var state);

            SizeTargetRows(slot, ProfileTier.Now);
            SizeTargetRows(slot, ProfileTier.Youth);
            // Slots with no saved profile are collected in _unprofiled.
            if (state?.Profile is { } profile)
                slot.Profile = SlotProfile.FromState(profile);
            else
                _unprofiled.Add(slot.SlotKey);
            slot.TacticSlot = state?.TacticSlot;

            // A slot missing from the document is reset to the template, with no combined
            // geometry.
            if (!bySlot.TryGetValue(slot.SlotKey, out _)) {
                slot.Label = label;
                slot.SetPosition(ScoringPhase.InPossession, positionTypeName);
                slot.SetPosition(ScoringPhase.OutOfPossession, positionTypeName);
                slot.SetGeometry(ScoringPhase.InPossession, left, top);
                slot.SetGeometry(ScoringPhase.OutOfPossession, left, top);
                slot.SetCombinedGeometry(null);
                slot.ShowView(View);
                continue;
            }

            slot.Label = string.IsNullOrWhiteSpace(state!.Label) ? label : state.Label;
            slot.SetGeometry(ScoringPhase.InPossession, state.Left, state.Top);
            // Each OOP coordinate falls back on its own. A saved OOP left of 30 with no OOP top
            // gives (30, state.Top).
            slot.SetGeometry(ScoringPhase.OutOfPossession,
                state.OutOfPossessionLeft ?? state.Left, state.OutOfPossessionTop ?? state.Top);
            // Combined geometry is restored only when both coordinates were saved.
            slot.SetCombinedGeometry(state is { CombinedLeft: { } cl, CombinedTop: { } ct }
                ? (cl, ct) : null);
            slot.ShowView(View);

            string ip = string.IsNullOrWhiteSpace(state.PositionTypeName) ? positionTypeName : state.PositionTypeName;
            slot.SetPosition(ScoringPhase.InPossession, ip);
            // An empty OOP position falls back to the IP position.
            slot.SetPosition(ScoringPhase.OutOfPossession,
                string.IsNullOrWhiteSpace(state.OutOfPossessionPositionTypeName) ? ip : state.OutOfPossessionPositionTypeName);
            slot.SetRole(ScoringPhase.InPossession, state.InPossessionRole);
            slot.SetRole(ScoringPhase.OutOfPossession, state.OutOfPossessionRole);
        }
    }

    /// <summary>Fills the slots: manual picks first, then signed targets, then the
    /// first "now" entry of each remaining slot with the best available squad player
    /// for its position.
    ///
    /// Manual picks are taken as set and claim their player first, so an automatic
    /// fill cannot take a name that was deliberately put in somewhere.</summary>
    private void AssignSlotPlayers(List<SquadPlannerSlotState> slots) {
        var bySlot = slots.DistinctBy(s => s.SlotKey).ToDictionary(s => s.SlotKey, StringComparer.Ordinal);
        var manual = new HashSet<long>();

        foreach (var slot in Slots) {
            bySlot.TryGetValue(slot.SlotKey, out var state);
            foreach (var entry in slot.AllEntries) {
                var match = state?.Entries.FirstOrDefault(e => e.IsFuture == entry.IsFuture
                    && e.IsTransfer == entry.IsTransfer && e.IsYouthTarget == entry.IsYouthTarget
                    && e.Index == entry.Index);
                // With no saved entry, future and transfer entries start manual and "now" entries
                // start automatic.
                entry.IsManual = match?.IsManual ?? (entry.IsFuture || entry.IsTransfer);
                entry.Player = entry.IsManual && match?.UniqueId is { } uid
                    ? Find(uid, entry.IsTransfer) : null;
                // These flags are kept only with a player. Future-season applies only to transfer
                // entries, prospect only to non-future ones, and retraining only to non-transfer
                // ones.
                entry.IsFutureSeason = entry.Player is not null && entry.IsTransfer && (match?.IsFutureSeason ?? false);
                entry.IsProspect = entry.Player is not null && !entry.IsFuture && (match?.IsProspect ?? false);
                entry.IsRetraining = entry.Player is not null && !entry.IsTransfer && (match?.IsRetraining ?? false);
                if (entry.Player is { } p)
                    manual.Add(p.UniqueId);
            }
            // This runs after the slot's entries are set, so IsFollowing sees the restored picks.
            RestoreMonitoring(slot, state);
        }

        // Signed targets come after manual picks and before the automatic fill. Each one placed
        // joins manual, so the fill skips him.
        PlaceSignedTargets(manual);

        // Each remaining squad player is queued under the slot position that suits
        // him best, strongest first.
        var relevant = Slots.Select(s => s.InPossessionPositionTypeName).ToHashSet(StringComparer.Ordinal);
        // A player whose best position matches no slot is left out. Two slots of the same position
        // take the strongest and the second strongest in turn.
        var byPosition = SquadPlayers.Where(p => !manual.Contains(p.UniqueId)
                && !p.IsOnLoan && !p.IsIncoming)
            .GroupBy(p => SquadScoring.BestSlotPositionTypeName(p.Scores.Now, relevant))
            .Where(g => relevant.Contains(g.Key))
            .ToDictionary(g => g.Key, g => new Queue<SquadPlannerPlayer>(
                g.OrderByDescending(p => p.Row.CurrentAbility)), StringComparer.Ordinal);

        foreach (var slot in Slots) {
            // Only the first "now" entry is filled automatically.
            var entry = slot.NowEntries[0];
            if (entry.IsManual)
                continue;
            byPosition.TryGetValue(slot.InPossessionPositionTypeName, out var queue);
            // An automatic entry with no queued player is left empty rather than keeping an
            // earlier pick.
            entry.Player = queue is { Count: > 0 } ? queue.Dequeue() : null;
            entry.IsProspect = false;
            entry.IsRetraining = false;
        }

        SeedProfiles();
        ShareTwinProfiles();
    }

    /// <summary>Restores a slot's monitoring lists, each entry resolved against
    /// the cached players and skipped if the slot already follows it.</summary>
    private void RestoreMonitoring(SquadSlot slot, SquadPlannerSlotState? state) {
        foreach (var tier in new[] { ProfileTier.Now, ProfileTier.Youth }) {
            var youth = tier == ProfileTier.Youth;
            var monitoring = slot.MonitoringFor(tier);
            monitoring.Clear();

            var uids = (youth ? state?.YouthMonitoring : state?.NowMonitoring) ?? [];
            // Saved transfer entries with an index of 2 or more lie beyond the two rows, so they
            // are kept on the monitoring list instead.
            var transferUids = state?.Entries.Where(e => e.IsTransfer && e.IsYouthTarget == youth
                                                         && e.Index >= 2)
                                           .Select(e => e.UniqueId).OfType<long>() ?? [];
            foreach (long uid in uids.Concat(transferUids)) {
                if (slot.IsFollowing(uid, tier))
                    continue;
                // A player that can no longer be found is dropped from monitoring.
                if (Find(uid, true) is { } player)
                    monitoring.Add(player);
            }
        }
    }

    /// <summary>Puts each target that has signed since into the first free entry of
    /// its slot, unless the player is already placed.</summary>
    private void PlaceSignedTargets(HashSet<long> placed) {
        var bySlot = Slots.ToDictionary(s => s.SlotKey, StringComparer.Ordinal);
        foreach (var t in _signedTargets) {
            // The target is skipped when he is already placed or his slot key is gone.
            if (placed.Contains(t.UniqueId) || !bySlot.TryGetValue(t.SlotKey, out var slot))
                continue;
            if (_byUniqueId.GetValueOrDefault(t.UniqueId) is not { } player)
                continue;

            // Youth targets go to the next-phase entries and others to the "now" entries. If every
            // entry is taken, the signing is not placed.
            var entry = (t.IsYouthTarget ? slot.NextEntries : slot.NowEntries)
                .FirstOrDefault(e => e.Player is null);
            if (entry is null)
                continue;

            entry.Player = player;
            // Marking the entry manual keeps the automatic fill from replacing him.
            entry.IsManual = true;
            entry.IsProspect = false;
            // A player recorded against two slots therefore lands only in the first.
            placed.Add(player.UniqueId);
        }
        // Signings are placed once per restore. ApplySlots records them again.
        _signedTargets.Clear();
    }
}
