using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DM = IxreVia.Contracts;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadPlannerViewModel : PageViewModel
{
    /// <summary>The leagues to compare against while figures show ability but not current ability: each slot's positions in both phases.</summary>
    public SquadLeagueTeams? AutoPickLeague => Figures is { ShowsCurrentAbility: false, ShowsAbility: true }
        ? SquadLeagueTeams.From(_leagueSpreads, Slots.Select(slot => new[] { ScoringPhase.InPossession, ScoringPhase.OutOfPossession }
            .Select(phase => slot.PositionFor(phase).Key).Distinct(StringComparer.Ordinal).ToList()))
        : null;

    public string AutoPickMeasure => Figures.ShowsCurrentAbility ? "current ability" : "effective CA";

    public string AutoPickMessage(int first, int second) =>
        $"Every first-team row on this tactic is cleared and filled again from the squad: the best player at each position " +
        $"with {AutoPickMeasure} {first} or more as its first pick, then the best left with {second} or more as its second. " +
        "Youth rows, targets and monitoring are kept. This cannot be undone.";

    public event EventHandler? AutoPickRequested;

    [RelayCommand]
    private void RequestAutoPick() => AutoPickRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Clears the first-team rows and refills them from the squad: first every position's first row with the best
    /// player at or over the first minimum, then its second row with the best player left at or over the second.
    /// 
    /// The minimum is on whichever figure the view is showing - current ability, or the effective CA at the slot's
    /// positions. Ties fall to the fit and then to the name. Players in youth rows are left out of the pool.
    /// </summary>
    public async Task AutoPickAsync(int firstMinimum, int secondMinimum)
    {
        // Only youth rows are scanned here, so players in youth rows stay out of the pool. An
        // empty youth row gives a null id, which OfType<long> drops.
        var youth = Slots.SelectMany(s => s.AllEntries.Where(e => e.IsFuture)).Select(e => e.Player?.UniqueId).OfType<long>().ToHashSet();
        // Ids of zero or below never enter the pool.
        var pool = SquadPlayers.Where(p => p.UniqueId > 0 && !youth.Contains(p.UniqueId)).ToList();

        // Every first-team row is emptied before picking, so the passes below never see a player
        // left over from an earlier plan. Only the prospect and retraining marks are reset here.
        foreach (var entry in Slots.SelectMany(s => s.NowEntries))
        {
            entry.Player = null;
            entry.IsManual = true;
            entry.IsProspect = false;
            entry.IsRetraining = false;
        }
        // This is shared by both passes, so a player taken as a first pick can never also be a
        // second pick.
        var used = new HashSet<long>();
        (int row, int minimum)[] passes = [(0, firstMinimum), (1, secondMinimum)];
        foreach (var (row, minimum) in passes)
        {
            // Slots with fewer rows than the pass needs are skipped. A null score compares false
            // against the minimum, so a player with no figure is never picked.
            var options = Slots.Where(slot => row < slot.NowEntries.Count)
                .SelectMany(slot => pool.Select(candidate => (slot, candidate, quality: AutoPickScore(slot, candidate))))
                .Where(x => x.quality >= minimum);
            // The best slot-player pairs across all slots go first. This lets a player land at the
            // slot where he scores highest among the slots still open, rather than at whichever
            // slot is listed first.
            foreach (var (slot, candidate, _) in options.OrderByDescending(x => x.quality).ThenByDescending(x => AutoPickFit(x.slot, x.candidate)).ThenBy(x => x.candidate.FullName, StringComparer.Ordinal))
            {
                var entry = slot.NowEntries[row];
                // Taking the first fitting pair per row and per player keeps each row to one pick
                // and each player to one row.
                if (entry.Player is not null || used.Contains(candidate.UniqueId)) continue;
                entry.Player = candidate;
                used.Add(candidate.UniqueId);
            }
        }

        // This counts only rows 0 and 1, the two rows the passes fill. For example, 11 first picks
        // and 9 second picks give "Auto picked 20 first-team rows".
        int filled = Slots.Count(s => s.NowEntries.Count > 0 && s.NowEntries[0].Player is not null) + Slots.Count(s => s.NowEntries.Count > 1 && s.NowEntries[1].Player is not null);
        StatusMessage = $"Auto picked {filled} first-team row{(filled == 1 ? "" : "s")} from the squad.";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
    }

    /// <summary>How well a player suits a slot, for ranking only: the average role score over both phases, or -1 without one.</summary>
    private static double AutoPickFit(SquadSlot slot, SquadPlannerPlayer player)
    {
        var reading = player.Perspective(false);
        var scores = (from phase in new[] { ScoringPhase.InPossession, ScoringPhase.OutOfPossession }
                      select SquadScoring.RoleScore(reading, slot.PositionFor(phase), slot.RoleFor(phase), phase) is { } score ? (double?)score : null).Where(x => x is not null).Select(x => x!.Value).ToList();
        // A missing phase score is left out of the average rather than counted as zero. A player
        // with no score at all gets -1, so he sorts after every player with a non-negative
        // average.
        return scores.Count == 0 ? -1 : scores.Average();
    }

    private double? AutoPickScore(SquadSlot slot, SquadPlannerPlayer player)
    {
        var reading = player.Perspective(false);
        // In current-ability mode the slot's positions play no part, and every player has one
        // score for every slot.
        if (Figures.ShowsCurrentAbility) return reading.CurrentAbility;
        // If both phases use the same position type, only the in-possession position is scored.
        // Otherwise the score is the mean of both: for example, 140 and 130 give 135.
        var caps = slot.PositionFor(DM.ScoringPhase.InPossession).PositionTypeName == slot.PositionFor(DM.ScoringPhase.OutOfPossession).PositionTypeName
            ? new[] { slot.PositionFor(DM.ScoringPhase.InPossession) }
            : [slot.PositionFor(DM.ScoringPhase.InPossession), slot.PositionFor(DM.ScoringPhase.OutOfPossession)];
        var scores = caps.Select(p => SquadScoring.EffectiveCa(reading, p)).OfType<int>().ToList();
        // Positions with no effective CA are dropped. With none left the result is null, which the
        // minimum filter then excludes.
        return scores.Count == 0 ? null : scores.Average();
    }

    /// <summary>Every other profile's slot, for naming in the picker; the slot's own profile is left out.</summary>
    public IReadOnlyList<SquadSlot> CopySourcesFor(SquadSlot slot)
    {
        var owner = ProfileOwner(slot);
        // This compares by reference against the owner, so every twin of the slot's own profile is
        // left out too.
        return ProfileSlots.Where(s => !ReferenceEquals(s, owner)).ToList();
    }

    /// <summary>
    /// `Copy from`: replaces the chosen tiers' filters on the target's profile with the source's, refreshes every twin
    /// sharing that profile, then says what was replaced and saves.
    /// </summary>
    public async Task CopyProfileAsync(SquadSlot to, SquadSlot from, bool now, bool youth)
    {
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(from);
        var owner = ProfileOwner(to);
        var source = ProfileOwner(from);
        // Choosing the same profile, or neither tier, does nothing. No message is set and nothing
        // is saved.
        if (ReferenceEquals(owner, source) || (!now && !youth)) return;

        // Only the chosen tiers land; the other keeps the profile it was given.
        owner.Profile.CopyFrom(source.Profile, now, youth,
            SlotProfile.PositionsOf(SlotProfile.ScopesFor(source, [])),
            SlotProfile.PositionsOf(SlotProfile.ScopesFor(owner, [])));

        // Twins hold the same profile, so every one of them needs its summaries redrawn, not just
        // the target.
        foreach (var twin in ProfileTwins(owner)) twin.RefreshSummaries();
        StatusMessage = $"{owner.ProfileName} now has {source.ProfileName}'s {(now && youth ? "now and youth" : now ? "now" : "youth")} filters.";
        RaiseChanged();
        await SaveAsync();
    }

    public event EventHandler<SquadSlot>? CopyProfileRequested;

    [RelayCommand]
    private void CopyProfile(SquadSlot slot)
    {
        if (slot is not null) CopyProfileRequested?.Invoke(this, slot);
    }

    /// <summary>Moves one filter chip of the slot's profile to the given tier.</summary>
    public Task MoveProfileFilterAsync(SquadSlot slot, string key, ProfileFilterTier to)
    {
        slot.Profile.Move(key, to);
        return SaveAsync();
    }

    /// <summary>Names or unnames the slot's profile; a blank name clears it.</summary>
    public Task RenameProfileAsync(SquadSlot slot, string? name)
    {
        // A whitespace-only name clears the name rather than storing blanks. Any other name is
        // kept trimmed.
        slot.Profile.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        foreach (var twin in ProfileTwins(slot)) twin.RefreshSummaries();
        return SaveAsync();
    }

    /// <summary>
    /// Back to the built-in defaults for both tiers, keeping the name. Every twin gets the same new profile, so they
    /// stay shared.
    /// </summary>
    public Task ResetProfileAsync(SquadSlot slot)
    {
        var name = slot.Profile.Name;
        var profile = SlotProfile.Default(BestNowEffectiveCa(slot));
        profile.Name = name;
        // The one new instance goes to every twin, so later edits through any twin still reach all
        // of them.
        foreach (var twin in ProfileTwins(slot)) twin.Profile = profile;
        return SaveAsync();
    }

    public async Task ApplyAssignmentAsync(SquadSlotEntry entry, long uniqueId)
    {
        // Marks are reset only when the pick changes. Picking the same player again keeps his
        // future-season, prospect and retraining marks.
        if (entry.Player?.UniqueId != uniqueId) { entry.IsFutureSeason = false; entry.IsProspect = false; entry.IsRetraining = false; }
        // An id not found in the squad, or in the shortlist for a target row, leaves the row
        // empty.
        entry.Player = Find(uniqueId, entry.IsTransfer);
        entry.IsManual = true;
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        // Target listeners are told only after the save has finished.
        if (entry.IsTransfer) RaiseTargetsChanged();
    }

    /// <summary>Looks a player up in the squad, or in the shortlist for a target row.</summary>
    private SquadPlannerPlayer? Find(long uniqueId, bool isTransfer) =>
        isTransfer ? _shortlistByUniqueId.GetValueOrDefault(uniqueId) : _byUniqueId.GetValueOrDefault(uniqueId);

    /// <summary>Clears a row's pick and its marks; an emptied target row is compacted into its list.</summary>
    public async Task ClearAssignmentAsync(SquadSlotEntry entry)
    {
        entry.Player = null;
        entry.IsManual = true;
        entry.IsFutureSeason = false;
        entry.IsProspect = false;
        entry.IsRetraining = false;
        if (entry.IsTransfer)
        {
            var clearedSlot = SlotFor(entry);
            // The tier follows the row's youth-target flag. If no slot matches the row's key, no
            // compaction happens.
            if (clearedSlot is not null) CompactTargetRows(clearedSlot, entry.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        if (entry.IsTransfer) RaiseTargetsChanged();
    }

    public Task ToggleFutureSeasonAsync(SquadSlotEntry entry)
    {
        // A row that cannot take the mark is left alone, and nothing is saved.
        if (!entry.CanMarkFutureSeason) return Task.CompletedTask;
        entry.IsFutureSeason = !entry.IsFutureSeason;
        RefreshComputedDisplay();
        RaiseChanged();
        return SaveAsync();
    }

    /// <summary>Marks or clears a row as retraining.</summary>
    public Task ToggleRetrainingAsync(SquadSlotEntry entry)
    {
        if (!entry.CanMarkRetraining) return Task.CompletedTask;
        entry.IsRetraining = !entry.IsRetraining;
        entry.IsManual = true;
        RefreshComputedDisplay();
        RaiseChanged();
        return SaveAsync();
    }

    [RelayCommand]
    private Task ToggleRetrainingEntryAsync(SquadSlotEntry entry) => entry is null ? Task.CompletedTask : ToggleRetrainingAsync(entry);

    /// <summary>Marks or clears a row as a prospect; marking one first makes sure the projection is available.</summary>
    public async Task ToggleProspectAsync(SquadSlotEntry entry)
    {
        if (!entry.CanMarkProspect) return;
        // The projection is checked only when turning the mark on. If it is unavailable, the row
        // stays unmarked. Turning the mark off never waits on it.
        if (!entry.IsProspect && !await EnsureProjectionAsync()) return;
        entry.IsProspect = !entry.IsProspect;
        entry.IsManual = true;
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
    }

    /// <summary>Persists a dragged slot's new position.</summary>
    public Task SlotMovedAsync(SquadSlot slot)
    {
        slot.CommitGeometry();
        return SaveAsync();
    }

    /// <summary>
    /// This returns the first slot whose key matches, or null if none does.
    /// </summary>
    public SquadSlot? SlotFor(SquadSlotEntry entry) => Slots.FirstOrDefault(s => s.SlotKey == entry.SlotKey);

    /// <summary>Everyone free to be picked for this slot - never one already placed elsewhere on the plan.</summary>
    public IReadOnlyList<SquadPlannerPlayer> CandidatesFor(SquadSlot slot, bool isTransfer, bool isYouthTarget = false)
    {
        // This covers every slot's assigned ids, including those of the slot being picked for.
        HashSet<long> taken = [.. Slots.SelectMany(s => s.AssignedUniqueIds)];
        // Target rows choose from the slot's monitoring list for the tier. Every other row chooses
        // from the whole squad.
        IReadOnlyList<SquadPlannerPlayer> pool = isTransfer ? slot.MonitoringFor(isYouthTarget ? ProfileTier.Youth : ProfileTier.Now) : SquadPlayers;
        return pool.Where(p => !taken.Contains(p.UniqueId)).ToList();
    }

    public string PickerTitle(SquadSlot slot, SquadSlotEntry entry) =>
        $"{slot.PositionFor(Phase).DisplayName} - {entry.Band switch { SquadBand.YouthTarget => "Youth target", SquadBand.Transfer => "Now target", SquadBand.Future => "Youth", _ => "Now" }} {entry.Index + 1}";

    [RelayCommand]
    private async Task RequestAssign(SquadSlotEntry? entry)
    {
        var slot = entry is null ? null : SlotFor(entry);
        if (slot is null) return;
        AssignmentRequested?.Invoke(this, new SquadAssignmentRequest(
            entry!, PickerTitle(slot, entry!), slot.PositionFor(Phase), slot.RoleFor(Phase), Phase,
            entry!.Player, CandidatesFor(slot, entry.IsTransfer, entry.IsYouthTarget), entry.IsFuture, entry.IsTransfer,
            entry.IsTransfer ? TransferColumns : null) { Figures = Figures, Projected = entry.IsFuture || entry.IsYouthTarget });
    }

    [RelayCommand(CanExecute = nameof(CanEditRole))]
    private void EditRole(SquadSlot slot)
    {
        if (slot is null) return;
        var phase = Phase == ScoringPhase.InPossession ? "in possession" : "out of possession";
        RoleEditRequested?.Invoke(this, new SquadRoleEditRequest(slot, Phase, $"Position and role {phase}"));
    }

    /// <summary>
    /// The slot is ignored; while the tactic drives the plan, no slot's role can be edited.
    /// </summary>
    private bool CanEditRole(SquadSlot? slot) => !IsTacticDriven;

    [RelayCommand]
    private void ShowLeagueSpread(SquadSlot? slot)
    {
        // The spread is always taken for the in-possession phase, whatever phase is shown.
        var spread = slot?.LeagueSpreadFor(DM.ScoringPhase.InPossession);
        if (spread is not null) LeagueSpreadRequested?.Invoke(this, spread.WithTargets(slot!.TransferEntries));
    }

    [RelayCommand]
    private void EditQuickset() => QuicksetRequested?.Invoke(this, new SquadQuicksetRequest(Phase, FormationKeyFor(Phase)));

    /// <summary>Offers the save's tactics for import, listed fresh each time so a deleted one is never offered.</summary>
    [RelayCommand]
    private async Task RequestImportTactic()
    {
        // This takes one snapshot, so the readiness check and the career key both come from the
        // same loaded save.
        var loaded = _loaded;
        if (loaded is not { IsReady: true }) return;
        var career = loaded.Key;
        var tactics = await gateway.SavedTacticsAsync(career);
        if (tactics.Count == 0)
        {
            StatusMessage = "This save has no tactics the app can read. Tactics are read from FM27 saves only.";
            return;
        }
        TacticImportRequested?.Invoke(this, new SquadTacticImportRequest(tactics));
    }

    /// <summary>Asks the view to copy from the other phase.</summary>
    [RelayCommand]
    private void RequestCopyPhase() => CopyPhaseRequested?.Invoke(this, OtherPhase);

    /// <summary>The key of the formation this phase's positions make, or the default formation's.</summary>
    public string FormationKeyFor(ScoringPhase phase) => FormationFor(phase)?.Key ?? SquadFormations.Default.Key;

    public SquadFormation? FormationFor(ScoringPhase phase)
    {
        // Formations are matched on position type names as a sorted list. Slot order does not
        // matter, but the count of each name must match. The first formation that matches wins.
        var positions = Slots.Select(s => s.PositionFor(phase).PositionTypeName).Order(StringComparer.Ordinal).ToList();
        return SquadFormations.All.FirstOrDefault(f => f.Slots.Select(s => s.PositionTypeName).Order(StringComparer.Ordinal).SequenceEqual(positions, StringComparer.Ordinal));
    }

    [RelayCommand]
    private void OpenPlayer(SquadSlotEntry? entry)
    {
        var player = entry?.Player;
        if (player is not null) PlayerOpenRequested?.Invoke(this, player);
    }

    /// <summary>
    /// Clears a row. An empty target row is removed, a target row holding a player takes him off its monitoring list,
    /// and any other row is cleared in place.
    /// </summary>
    [RelayCommand]
    private Task ClearEntryAsync(SquadSlotEntry? entry)
    {
        // A null row does nothing. An empty target row goes to removal, which itself does nothing
        // while its list holds two rows or fewer.
        if (entry is null || (entry.Player is null && entry.IsTransfer)) return entry is null ? Task.CompletedTask : RemoveTargetRowAsync(entry);
        var player = entry.Player;
        if (player is not null && entry.IsTransfer)
        {
            var slot = SlotFor(entry);
            // Taking a target off goes through monitoring. If no slot matches, the row is simply
            // cleared like any other.
            if (slot is not null) return MonitorAsync(slot, player.UniqueId, entry.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now);
        }
        return ClearAssignmentAsync(entry);
    }

    /// <summary>A target row can be removed only while it is empty, and only while its list keeps at least two rows.</summary>
    public bool CanRemoveTargetRow(SquadSlotEntry? entry)
    {
        if (entry is null || entry.Player is not null || !entry.IsTransfer) return false;
        var slot = SlotFor(entry);
        // The row must be in its tier's list, and that list must hold more than two rows, so at
        // least two are always left.
        return slot?.TargetsFor(entry.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now) is { Count: > 2 } pairs && pairs.Contains(entry);
    }

    /// <summary>Removes an empty target row, rebuilding its list from the rows that remain.</summary>
    public async Task RemoveTargetRowAsync(SquadSlotEntry entry)
    {
        if (!CanRemoveTargetRow(entry)) return;
        var slot = SlotFor(entry!);
        if (slot is null) return;
        var tier = entry!.IsYouthTarget ? ProfileTier.Youth : ProfileTier.Now;
        var pairs = slot.TargetsFor(tier)!;
        // Only the player and the future-season and prospect marks carry over to the new rows.
        var surviving = pairs.Where(x => !ReferenceEquals(x, entry)).Select(e => (e.Player, e.IsFutureSeason, e.IsProspect)).ToList();
        // AddTargetRow appends, so the list must be emptied first. Rebuilding it numbers the
        // remaining rows with no gaps.
        pairs.Clear();
        foreach (var (player, futureSeason, prospect) in surviving)
        {
            var replacement = slot.AddTargetRow(tier);
            replacement.Player = player;
            replacement.IsFutureSeason = futureSeason;
            replacement.IsProspect = prospect;
        }
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
    }

    [RelayCommand]
    private Task ToggleFutureSeasonEntryAsync(SquadSlotEntry? entry) => entry is null ? Task.CompletedTask : ToggleFutureSeasonAsync(entry);

    [RelayCommand]
    private Task ToggleProspectEntryAsync(SquadSlotEntry? entry) => entry is null ? Task.CompletedTask : ToggleProspectAsync(entry);

    [RelayCommand]
    private Task MoveSlotAsync(SquadSlot? slot) => slot is null ? Task.CompletedTask : SlotMovedAsync(slot);

    private void RefreshComputedDisplay()
    {
        foreach (var slot in Slots)
        {
            // The columns and pitch figures always use the in-possession position and role,
            // whatever phase is shown.
            var position = slot.PositionFor(DM.ScoringPhase.InPossession);
            var role = slot.RoleFor(DM.ScoringPhase.InPossession);
            foreach (var entry in slot.AllEntries)
            {
                (entry.Column1Text, entry.Column1Tone) = FormatColumn(Columns.First, entry, position, role, DM.ScoringPhase.InPossession);
                (entry.Column2Text, entry.Column2Tone) = FormatColumn(Columns.Second, entry, position, role, DM.ScoringPhase.InPossession);
                // Rows are flagged as projected only while the engine can project.
                entry.Column1Projected = CanProject && IsProjectedForProspect(Columns.First, entry);
                entry.Column2Projected = CanProject && IsProjectedForProspect(Columns.Second, entry);
                (entry.PitchFitText, entry.PitchFitTone) = FormatColumn(PitchFit, entry, position, role, DM.ScoringPhase.InPossession);
                (entry.PitchCaText, entry.PitchCaTone) = FormatColumn(PitchEffectiveCa, entry, position, role, DM.ScoringPhase.InPossession);
                entry.PitchCaProjected = CanProject && IsProjectedForProspect(PitchEffectiveCa, entry);
                var combined = CombinedFor(slot, entry);
                // The combined figures are replaced only when they differ. An equal result keeps
                // the existing instance.
                if (combined is null ? entry.Combined is not null : !combined.SameAs(entry.Combined)) entry.Combined = combined;
            }
        }
        NumberProfiles();
        foreach (var slot in Slots) slot.RefreshSummaries();
        RefreshCaBars();
        TransferSpend = SquadTransferSpend.From(Slots, _transferBudget);
        RefreshPeakChart();
        _displayedCanProject = CanProject;
    }

    /// <summary>Only when a player is here; projected figures only for youth, youth-target or prospect rows the engine can project.</summary>
    private SquadCombinedFigures? CombinedFor(SquadSlot slot, SquadSlotEntry entry) =>
        entry.Player is { } player
            ? CombinedFor(slot, player, (entry.IsFuture || entry.IsYouthTarget || entry.IsProspect) && CanProject, entry.IsRetraining)
            : null;

    /// <summary>Shortlist order for a monitoring pick, best first.</summary>
    public IReadOnlyList<SquadPlannerPlayer> MonitoringInOrder(SquadSlot slot, ProfileTier tier) => BestFirst(slot, tier, FiguresFor);
}
