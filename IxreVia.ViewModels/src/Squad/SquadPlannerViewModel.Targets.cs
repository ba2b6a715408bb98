using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadPlannerViewModel : PageViewModel
{
    private async Task<SquadPlannerPlayer?> ReadTargetAsync(string careerKey, long uniqueId)
    {
        var page = await gateway.SearchPlayersAsync(
            careerKey,
            new PlayerSearchRequest(
                new PlayerFilter { UniqueIds = [uniqueId] },
                Sort: [],
                Skip: 0,
                Take: 1,
                Columns: RowColumns),
            ct: default);
        var scores = await gateway.SquadScoresAsync(careerKey, [uniqueId], ct: default);

        var target = page.Rows.FirstOrDefault();
        // The search asked for one id, so the first score belongs to that player. A missing row or
        // score returns null without caching anything.
        var scored = target is null ? null : scores.Players.FirstOrDefault();
        if (target is null || scored is null)
        {
            return null;
        }

        var player = SquadPlannerPlayer.FromShortlist(target, scored);
        // Cached so a later add of the same player skips the search.
        _shortlistByUniqueId[uniqueId] = player;
        ShortlistPlayers = [.. ShortlistPlayers, player];
        return player;
    }

    /// <summary>
    /// Raised after every target change, with the lists a shortlist search must exclude.
    /// </summary>
    public event EventHandler<SquadTargetLists>? TargetListsChanged;

    /// <summary>
    /// The targets the squad already has, counted once per player. A player targeted for both
    /// a first-team and a youth position counts once, as a first-team target.
    /// </summary>
    public (int FirstTeam, int Youth) AssignedTargetCounts()
    {
        // If first-team rows hold A, B and A and youth rows hold B and C, the result is (2, 1).
        var monitored = Slots.SelectMany(s => s.TransferEntries).Select(e => e.Player?.UniqueId).OfType<long>().ToHashSet();
        var youth = Slots.SelectMany(s => s.YouthTargetEntries).Select(e => e.Player?.UniqueId).OfType<long>()
            .Where(uid => !monitored.Contains(uid)).ToHashSet();
        return (monitored.Count, youth.Count);
    }

    public SquadTargetLists CurrentTargetLists()
    {
        var conflicts = new Dictionary<long, string>();
        var now = new HashSet<long>();
        var youth = new HashSet<long>();
        foreach (var slot in Slots)
        {
            foreach (var entry in slot.TransferEntries.Where(e => e.Player is not null))
            {
                if (now.Add(entry.Player!.UniqueId))
                {
                    conflicts[entry.Player.UniqueId] = $"{entry.Player.Name} ({slot.Label}, now)";
                }
            }
        }
        foreach (var slot in Slots)
        {
            foreach (var entry in slot.YouthTargetEntries.Where(e => e.Player is not null))
            {
                // Youth rows check only the youth set. A player on both a first-team and a youth
                // row therefore lands in both sets and keeps the youth label.
                if (youth.Add(entry.Player!.UniqueId))
                {
                    conflicts[entry.Player.UniqueId] = $"{entry.Player.Name} ({slot.Label}, youth)";
                }
            }
        }
        // Monitoring runs last and adds without checking, so a monitored non-squad candidate's
        // label overwrites any row label set above.
        foreach (var slot in Slots)
        {
            foreach (var player in slot.NowMonitoring.Where(p => p.IsNonSquadCandidate))
            {
                now.Add(player.UniqueId);
                conflicts[player.UniqueId] = $"{player.Name} ({slot.Label}, monitoring)";
            }
            foreach (var player in slot.YouthMonitoring.Where(p => p.IsNonSquadCandidate))
            {
                youth.Add(player.UniqueId);
                conflicts[player.UniqueId] = $"{player.Name} ({slot.Label}, monitoring youth)";
            }
        }
        // The other tactics' picks count as targets too: a name picked for any of them is a
        // player the squad is already after, so the screen must keep it off the transfer list.
        foreach (var plan in _tacticPlans.Values.Where(Overlays).OrderBy(p => p.TacticIndex))
        {
            var tacticName = TacticName(plan.TacticIndex);
            foreach (var cell in plan.Slots)
            {
                // Row entries go to youth when they are for a future season. Now-monitoring ids go
                // to the first team and youth-monitoring ids go to youth.
                var drops = cell.Entries.Where(e => e.UniqueId is long)
                    .Select(e => ((long)e.UniqueId!, e.IsFutureSeason, e.IsFutureSeason ? "monitoring youth" : "monitoring")).Concat(
                    cell.NowMonitoring.Select(uid => (uid, false, "monitoring"))).Concat(
                    cell.YouthMonitoring.Select(uid => (uid, true, "monitoring youth")));
                foreach (var (uid, futureSeason, kind) in drops)
                {
                    // Players on the loaded squad, or already listed from this screen or from an
                    // earlier tactic, are skipped. So this screen's label always wins, and among
                    // the other tactics the one with the lowest TacticIndex wins.
                    if (_byUniqueId.ContainsKey(uid) || now.Contains(uid) || youth.Contains(uid))
                    {
                        continue;
                    }
                    (futureSeason ? youth : now).Add(uid);
                    conflicts[uid] = $"{TacticCellPlayerName(cell, uid) ?? "A player"} ({cell.Label}, {kind}, {tacticName})";
                }
            }
        }
        return new SquadTargetLists(now, youth, conflicts, PositionLabel);
    }

    private void RaiseTargetsChanged()
    {
        // The lists are recomputed from scratch on every raise. Each change calls this after
        // SaveAsync.
        TargetListsChanged?.Invoke(this, CurrentTargetLists());
    }

    [ObservableProperty]
    public partial SquadSlot? SelectedSlot { get; set; }

    [RelayCommand]
    private void SelectSlot(SquadSlot slot) => SelectedSlot = slot;

    [RelayCommand]
    private void CloseSlot() => SelectedSlot = null;

    public SquadSlot? FindSlot(string slotKey) => Slots.FirstOrDefault(s => s.SlotKey == slotKey);

    /// <summary>
    /// The tier a player is followed under for the slot, first-team first; null when the slot
    /// is unknown or the player is not followed there.
    /// </summary>
    public ProfileTier? TargetTierOf(string slotKey, long uniqueId)
    {
        var slot = FindSlot(slotKey);
        if (slot is null)
        {
            return null;
        }
        // First-team is checked first, so a player followed on both tiers reports Now.
        if (slot.IsFollowing(uniqueId, ProfileTier.Now))
        {
            return ProfileTier.Now;
        }
        return slot.IsFollowing(uniqueId, ProfileTier.Youth) ? ProfileTier.Youth : null;
    }

    /// <summary>
    /// Monitors a shortlist player for the slot's position, looking in the cached shortlist
    /// first and then searching by unique id.
    /// Returns Unavailable when the career, the slot or the player could not be resolved.
    /// </summary>
    public async Task<AddTargetOutcome> AddTargetAsync(string slotKey, long uniqueId, ProfileTier tier)
    {
        // Loading comes first so the ready check and the squad lookup see the loaded career.
        await EnsureLoadedAsync();
        if (_loaded is not { IsReady: true } loaded)
        {
            return AddTargetOutcome.Unavailable;
        }
        var slot = FindSlot(slotKey);
        if (slot is null)
        {
            return AddTargetOutcome.Unavailable;
        }
        // First-team squad regulars are never transfer targets: a player already on the loaded
        // squad cannot be monitored for a position.
        if (_byUniqueId.ContainsKey(uniqueId))
        {
            return AddTargetOutcome.AtClub;
        }
        // This is checked per tier, so a player followed only on the other tier can still be
        // added. It runs before any search, so a duplicate costs no lookup.
        if (slot.IsFollowing(uniqueId, tier))
        {
            return AddTargetOutcome.AlreadyTarget;
        }

        // ReadTargetAsync fills the cache, so only the first add of a player searches.
        var player = _shortlistByUniqueId.GetValueOrDefault(uniqueId)
            ?? await ReadTargetAsync(loaded.Key, uniqueId);
        if (player is null)
        {
            return AddTargetOutcome.Unavailable;
        }
        slot.MonitoringFor(tier).Add(player);
        // The screen refreshes before the save, and listeners get the new exclusion lists only
        // after it.
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
        return AddTargetOutcome.Added;
    }

    /// <summary>
    /// Removes a player from a tier of a slot: from its monitoring list, or else from its
    /// target rows.
    /// </summary>
    public async Task RemoveTargetAsync(string slotKey, long uniqueId, ProfileTier tier)
    {
        var slot = FindSlot(slotKey);
        if (slot is null)
        {
            return;
        }
        var monitoring = slot.MonitoringFor(tier);
        // Monitoring lists are checked first. A player who is both monitored and on a row loses
        // only the monitoring entry on each call.
        var player = monitoring.FirstOrDefault(p => p.UniqueId == uniqueId);
        if (player is not null)
        {
            monitoring.Remove(player);
        }
        else
        {
            var entry = slot.TargetsFor(tier).FirstOrDefault(e => e.Player?.UniqueId == uniqueId);
            if (entry is null)
            {
                // Nothing changed, so nothing is saved or raised.
                return;
            }
            entry.Player = null;
            CompactTargetRows(slot, tier);
        }
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    /// <summary>
    /// Moves a player already on the slot - on a target row or on either monitoring list - to
    /// the slot's monitoring list for the tier, freeing his target row.
    /// </summary>
    public async Task MonitorAsync(SquadSlot slot, long uniqueId, ProfileTier tier)
    {
        ArgumentNullException.ThrowIfNull(slot);

        var row = slot.TargetEntries.FirstOrDefault(e => e.Player?.UniqueId == uniqueId);
        // The player is already on the tier's monitoring list and on no row, so there is nothing
        // to move.
        if (row is null && slot.MonitoringFor(tier).Any(p => p.UniqueId == uniqueId))
        {
            return;
        }

        var player = row?.Player
            ?? slot.NowMonitoring.Concat(slot.YouthMonitoring).FirstOrDefault(p => p.UniqueId == uniqueId);
        if (player is null)
        {
            return;
        }

        // He is taken off both monitoring lists first, so he ends up on exactly one list of this
        // slot.
        StopMonitoring(slot, player.UniqueId);
        if (row is not null)
        {
            row.Player = null;
            // This compacts the tier the row belonged to, which may differ from the destination
            // tier.
            CompactTargetRows(slot, row.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }
        slot.MonitoringFor(tier).Add(player);
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    /// <summary>
    /// Moves a player from one position - off its target rows and monitoring lists - to another
    /// position's monitoring list for the tier.
    /// </summary>
    public async Task MoveToSlotAsync(SquadSlot from, long uniqueId, SquadSlot to, ProfileTier tier)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        // Same slot, so there is nothing to move.
        if (from == to)
        {
            return;
        }

        var row = from.TargetEntries.FirstOrDefault(e => e.Player?.UniqueId == uniqueId);
        var player = row?.Player
            ?? from.NowMonitoring.Concat(from.YouthMonitoring).FirstOrDefault(p => p.UniqueId == uniqueId);
        if (player is null)
        {
            return;
        }

        StopMonitoring(from, player.UniqueId);
        if (row is not null)
        {
            row.Player = null;
            CompactTargetRows(from, row.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }
        // Skipped when the destination already follows him on the tier, so no duplicate is added.
        // The status message still reports the move.
        if (!to.IsFollowing(player.UniqueId, tier))
        {
            to.MonitoringFor(tier).Add(player);
        }
        StatusMessage = $"{player.Name} is monitored for {to.Label} now ({(tier == ProfileTier.Now ? "now" : "youth")}).";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    [RelayCommand]
    private Task MovePlayerToSlot(SquadSlotMove? move) =>
        move is null
            ? Task.CompletedTask
            : MoveToSlotAsync(move.From, move.UniqueId, move.To, move.Tier);

    /// <summary>
    /// Raised when the user asks to copy a monitored player.
    /// </summary>
    public event EventHandler<SquadTargetDrop>? CopyMonitoredRequested;

    [RelayCommand]
    private void CopyMonitored(SquadTargetDrop? drop)
    {
        if (drop is not null)
        {
            CopyMonitoredRequested?.Invoke(this, drop);
        }
    }

    /// <summary>
    /// The positions a player could be copied to: any other slot that does not already follow
    /// him under the tier, so a position he holds on the other tier is still offered.
    /// </summary>
    public IReadOnlyList<SquadSlot> CopyTargetsFor(SquadSlot from, long uniqueId, ProfileTier tier) =>
        Slots.Where(s => s != from && !s.IsFollowing(uniqueId, tier)).ToList();

    /// <summary>
    /// Copies a player to another position's monitoring list for the tier. Unlike a move the
    /// player stays where he is.
    /// </summary>
    public async Task CopyToSlotAsync(SquadSlot from, long uniqueId, SquadSlot to, ProfileTier tier)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        if (from == to)
        {
            return;
        }
        // Monitoring lists are searched before the target rows.
        var player = from.NowMonitoring.Concat(from.YouthMonitoring).FirstOrDefault(p => p.UniqueId == uniqueId)
                ?? from.TargetEntries.Select(e => e.Player).FirstOrDefault(p => p?.UniqueId == uniqueId);
        // Already followed on the tier, so nothing is copied, saved or raised.
        if (player is null || to.IsFollowing(uniqueId, tier))
        {
            return;
        }
        to.MonitoringFor(tier).Add(player);
        StatusMessage = $"{player.Name} is monitored for {to.Label} too ({tier.ToString().ToLowerInvariant()}).";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    /// <summary>
    /// Stops monitoring one player for a slot, on both tiers it could be listed under.
    /// </summary>
    public async Task StopMonitoringAsync(SquadSlot slot, long uniqueId)
    {
        ArgumentNullException.ThrowIfNull(slot);
        if (!StopMonitoring(slot, uniqueId))
        {
            return;
        }
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    private static bool StopMonitoring(SquadSlot slot, long uniqueId)
    {
        var removed = false;
        foreach (var monitoring in new[] { slot.NowMonitoring, slot.YouthMonitoring })
        {
            var player = monitoring.FirstOrDefault(p => p.UniqueId == uniqueId);
            if (player is not null)
            {
                // True when either list lost the player. StopMonitoringAsync skips the save when
                // nothing was removed.
                removed |= monitoring.Remove(player);
            }
        }
        return removed;
    }

    /// <summary>
    /// A drop onto a target row moves the player to that row; any other drop monitors him for
    /// the slot under the dropped tier.
    /// </summary>
    [RelayCommand]
    private Task DropTarget(SquadTargetDrop? drop)
    {
        if (drop is null)
        {
            return Task.CompletedTask;
        }
        if (drop.Row is { } row)
        {
            return MoveToTargetAsync(row, drop.UniqueId);
        }
        return MonitorAsync(drop.Slot, drop.UniqueId, drop.Tier);
    }

    [RelayCommand]
    private Task StopMonitoringPlayer(SquadTargetDrop? drop) =>
        drop is null
            ? Task.CompletedTask
            : StopMonitoringAsync(drop.Slot, drop.UniqueId);

    [RelayCommand]
    private void OpenMonitored(SquadPlannerPlayer? player)
    {
        if (player is not null)
        {
            PlayerOpenRequested?.Invoke(this, player);
        }
    }

    public event EventHandler<SquadSlot>? ScoutingRequested;

    [RelayCommand]
    private void OpenInScouting(SquadSlot? slot)
    {
        if (slot is not null)
        {
            ScoutingRequested?.Invoke(this, slot);
        }
    }

    /// <summary>
    /// Rewrites the slot's target rows for the tier so every player fills the top rows, in
    /// order, padded to at least two rows - cleared players never strand the players below
    /// them. The future-season and prospect flags stay with their player.
    /// </summary>
    private void CompactTargetRows(SquadSlot slot, ProfileTier tier)
    {
        var rows = slot.TargetsFor(tier);
        // The players are copied out before Clear, which would otherwise empty the list being
        // read. Rows A, empty, B become A, B. One player gives A and an empty row, and no players
        // give two empty rows.
        var players = rows.Where(e => e.Player is not null).Select(e => (Player: e.Player!, e.IsFutureSeason, e.IsProspect)).ToList();
        rows.Clear();
        var visible = Math.Max(2, players.Count);
        for (var i = 0; i < visible; i++)
        {
            var row = slot.AddTargetRow(tier);
            if (i < players.Count)
            {
                row.Player = players[i].Player;
                row.IsFutureSeason = players[i].IsFutureSeason;
                row.IsProspect = players[i].IsProspect;
            }
        }
    }

    public Task SaveProfileAsync(SquadSlot slot, ProfileTier tier, PlayerSearchSnapshot edited, IReadOnlySet<string>? sharedKeys = null)
    {
        if (sharedKeys is null)
        {
            slot.Profile.Save(tier, edited);
        }
        else
        {
            slot.Profile.Save(tier, edited, sharedKeys);
        }

        // Slots from ProfileTwins are refreshed to show this profile's summaries. Targets are
        // unchanged, so TargetListsChanged is not raised.
        foreach (var twin in ProfileTwins(slot))
        {
            twin.RefreshSummaries();
        }
        return SaveAsync();
    }

    public string ClearSelectionsMessage =>
        "Every first-team and youth row on this tactic is emptied, and every target goes back to being monitored for its position. " +
        "Monitored players, profiles and the shape of the tactic are kept" +
        (IsTacticDriven ? ", and the other tactics are left as they are" : string.Empty) +
        ". This cannot be undone.";

    public event EventHandler? ClearSelectionsRequested;

    [RelayCommand]
    private void RequestClearSelections() => ClearSelectionsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Empties every first-team and youth row of the screen and moves targets back to
    /// monitoring for their positions. Monitored players, profiles and the tactic layout are
    /// kept.
    /// </summary>
    public async Task ClearSelectionsAsync()
    {
        foreach (var slot in Slots)
        {
            foreach (var entry in slot.NowEntries.Concat(slot.NextEntries))
            {
                entry.Player = null;
                // Emptied rows are marked manual and lose their prospect and retraining flags.
                entry.IsManual = true;
                entry.IsProspect = false;
                entry.IsRetraining = false;
            }
            // Targets go back to the same tier's monitoring list of the position, then the rows
            // are cleared and compacted.
            foreach (var tier in new[] { ProfileTier.Now, ProfileTier.Youth })
            {
                var monitoring = slot.MonitoringFor(tier);
                // Copied to a list before the rows are emptied below. A player already monitored
                // for the tier is not added twice.
                foreach (var target in slot.TargetsFor(tier).Select(e => e.Player).OfType<SquadPlannerPlayer>().ToList())
                {
                    if (!monitoring.Any(p => p.UniqueId == target.UniqueId))
                    {
                        monitoring.Add(target);
                    }
                }
                foreach (var entry in slot.TargetsFor(tier))
                {
                    entry.Player = null;
                    entry.IsFutureSeason = false;
                    entry.IsProspect = false;
                }
                // With every row empty, this leaves exactly two empty rows per tier.
                CompactTargetRows(slot, tier);
            }
        }
        StatusMessage = "Every player selection on this tactic is cleared; the targets are back on the monitoring lists.";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        RaiseTargetsChanged();
    }

    /// <summary>
    /// The starting ability numbers for automatic picks: fixed ones when figures show current
    /// ability, otherwise the league's defaults.
    /// </summary>
    public (int Current, int Potential) AutoPickDefaults =>
        Figures.ShowsCurrentAbility ? (140, 120) : AutoPickLeague?.Defaults ?? (150, 130);
}
