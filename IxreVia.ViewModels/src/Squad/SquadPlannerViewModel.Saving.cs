using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadPlannerViewModel : PageViewModel
{
    /// <summary>
    /// Which slots should profile as one: the same position and role in both phases.
    /// </summary>
    private static string TwinKey(SquadSlot slot) =>
        string.Join('|',
            slot.PositionFor(ScoringPhase.InPossession).PositionTypeName,
            slot.RoleFor(ScoringPhase.InPossession)?.RoleId,
            slot.PositionFor(ScoringPhase.OutOfPossession).PositionTypeName,
            slot.RoleFor(ScoringPhase.OutOfPossession)?.RoleId);

    /// <summary>
    /// The slots that carry a profile of their own: the first slot of each twin group.
    /// </summary>
    public IReadOnlyList<SquadSlot> ProfileSlots => Slots.GroupBy(TwinKey).Select(g => g.First()).ToList();

    /// <summary>The slot whose profile <paramref name="slot"/> shares, itself when it is
    /// alone.</summary>
    public SquadSlot ProfileOwner(SquadSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var key = TwinKey(slot);
        // When the slot is in Slots, this returns the first slot with its key, and that may be the
        // slot itself. Only a slot outside Slots falls back to itself.
        return Slots.FirstOrDefault(s => TwinKey(s) == key) ?? slot;
    }

    /// <summary>
    /// The planner's slots that share <paramref name="slot"/>'s profile, itself when it is
    /// alone: the set one panel edit changes.
    /// </summary>
    public IReadOnlyList<SquadSlot> ProfileTwins(SquadSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var key = TwinKey(slot);
        var group = Slots.Where(s => TwinKey(s) == key).ToList();
        // The group is empty only when the slot is not in Slots.
        return group.Count > 0 ? group : [slot];
    }

    /// <summary>
    /// Rejoins the twinned copies that differ: every slot of a twin group takes its first slot's
    /// profile, and an owner whose profile another group already holds takes a copy of its own.
    /// </summary>
    private void ShareTwinProfiles()
    {
        // Profiles are compared by reference, because two twin groups holding one shared
        // SlotProfile instance would both change on a single edit, and value equality would not
        // detect that sharing.
        var owned = new HashSet<SlotProfile>(ReferenceEqualityComparer.Instance);
        foreach (var twin in Slots.GroupBy(TwinKey))
        {
            var owner = twin.First();
            if (!owned.Add(owner.Profile))
            {
                // The group met first in GroupBy order keeps the original instance. A later group
                // that holds the same instance gets a copy made through ToState/FromState, so from
                // then on its edits stay in its own group.
                owner.Profile = SlotProfile.FromState(owner.Profile.ToState());
                owned.Add(owner.Profile);
            }
            foreach (var other in twin.Skip(1))
            {
                if (!ReferenceEquals(other.Profile, owner.Profile))
                {
                    other.Profile = owner.Profile;
                    // Summaries are refreshed only on slots whose profile reference actually
                    // changed.
                    other.RefreshSummaries();
                }
            }
        }
        // Numbering runs after the sharing step, because the owners and their profiles may have
        // just changed.
        NumberProfiles();
    }

    /// <summary>
    /// Distinguishes the profiles and labels that name the same thing: twins share one number,
    /// and a name that occurs once carries none.
    /// </summary>
    private void NumberProfiles()
    {
        var owners = ProfileSlots;
        var names = Number(owners, s => s.BaseProfileName);
        var combined = Number(owners, s => s.Label + " · " + s.BaseProfileName);
        Dictionary<string, int> Number(IReadOnlyList<SquadSlot> owners, Func<SquadSlot, string> text)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var group in owners.GroupBy(text, StringComparer.CurrentCultureIgnoreCase))
            {
                var list = group.ToList();
                // Numbers are keyed by TwinKey rather than by slot, so twins that are not owners
                // still find their owner's number. Three owners named "Winger" get 1, 2 and 3, and
                // a lone "Anchor" gets 0.
                for (int i = 0; i < list.Count; i++) result[TwinKey(list[i])] = list.Count > 1 ? i + 1 : 0;
            }
            return result;
        }
        foreach (var slot in Slots)
        {
            var key = TwinKey(slot);
            slot.ProfileNumber = names.GetValueOrDefault(key);
            slot.PickNumber = combined.GetValueOrDefault(key);
        }
        foreach (var group in Slots.GroupBy(s => s.Label, StringComparer.CurrentCultureIgnoreCase))
        {
            var list = group.ToList();
            // Label numbers go per slot, not per twin group. Two slots labelled "CB" become 1 and
            // 2 even when they are twins.
            for (int i = 0; i < list.Count; i++) list[i].LabelNumber = list.Count > 1 ? i + 1 : 0;
        }
    }

    /// <summary>
    /// Writes a default profile onto every slot still without one, at the effective CA of the
    /// best player now there.
    /// </summary>
    private void SeedProfiles()
    {
        // Only slots listed in _unprofiled are seeded, and the list is cleared afterwards, so a
        // later call never overwrites a profile.
        foreach (var slot in Slots.Where(s => _unprofiled.Contains(s.SlotKey)))
        {
            // A slot with nobody in it now passes null to Default.
            slot.Profile = SlotProfile.Default(BestNowEffectiveCa(slot));
        }
        _unprofiled.Clear();
    }

    /// <summary>
    /// The strongest current player's effective CA at the slot's in-possession position, or null
    /// when the slot holds nobody now.
    /// </summary>
    public static int? BestNowEffectiveCa(SquadSlot slot) => slot.NowEntries
        .Where(e => e.Player is not null)
        .Select(e => SquadScoring.EffectiveCa(e.Player!.Perspective(isFuture: false), slot.PositionFor(ScoringPhase.InPossession)))
        .Max();

    /// <summary>
    /// The whole plan as the one persisted document. Captured at serialize time so a save always
    /// uses the live grid - its players, its profiles.
    /// </summary>
    private SquadPlannerDocument ToDocument()
    {
        // The stored plan for the active tactic is left out here and rebuilt from the live slots
        // below, so each tactic index appears only once.
        var tacticPlans = _tacticPlans.Values
            .Where(p => p.TacticIndex != ActiveTacticIndex)
            .ToList();
        if (ActiveTacticIndex is { } active)
        {
            tacticPlans.Add(new SquadPlannerTacticPlanState
            {
                TacticIndex = active,
                Name = TacticName(active),
                Slots = ToSlotStates(),
            });
        }

        // KnownPlayers and TacticPlans are sorted so that enumeration order never changes the
        // JSON, because SaveAsync skips a save when the JSON is unchanged.
        return new SquadPlannerDocument
        {
            Slots = ToSlotStates(),
            Columns = new SquadPlannerColumnsState
            {
                First = Columns.First.Key, Second = Columns.Second.Key,
                TransferFirst = TransferColumns.First.Key, TransferSecond = TransferColumns.Second.Key,
            },
            KnownPlayers = _knownPlayers.OrderBy(x => x).ToList(),
            PeakChartIncludesTargets = PeakChartIncludesTargets,
            TacticPlans = tacticPlans.OrderBy(p => p.TacticIndex).ToList(),
            ActiveTacticIndex = ActiveTacticIndex,
        };
    }

    /// <summary>
    /// Only manual entries keep a player id. Other entries are saved by their flags and index
    /// alone.
    /// </summary>
    private List<SquadPlannerSlotState> ToSlotStates() => Slots.Select(slot => new SquadPlannerSlotState
    {
        SlotKey = slot.SlotKey,
        TacticSlot = slot.TacticSlot,
        Label = slot.Label,
        PositionTypeName = slot.InPossessionPositionTypeName,
        OutOfPossessionPositionTypeName = slot.OutOfPossessionPositionTypeName,
        Left = slot.GeometryFor(ScoringPhase.InPossession).Left,
        Top = slot.GeometryFor(ScoringPhase.InPossession).Top,
        OutOfPossessionLeft = slot.GeometryFor(ScoringPhase.OutOfPossession).Left,
        OutOfPossessionTop = slot.GeometryFor(ScoringPhase.OutOfPossession).Top,
        // The combined position, when there is one, is saved too.
        CombinedLeft = slot.CombinedGeometry?.Left,
        CombinedTop = slot.CombinedGeometry?.Top,
        InPossessionRole = slot.SelectedInPossessionRole?.RoleId,
        OutOfPossessionRole = slot.SelectedOutOfPossessionRole?.RoleId,
        Entries = slot.AllEntries.Select(e => new SquadPlannerEntryState
        {
            UniqueId = e.IsManual ? e.Player?.UniqueId : null,
            IsManual = e.IsManual,
            IsFutureSeason = e.IsFutureSeason,
            IsProspect = e.IsProspect,
            IsRetraining = e.IsRetraining,
            IsFuture = e.IsFuture,
            IsTransfer = e.IsTransfer,
            IsYouthTarget = e.IsYouthTarget,
            Index = e.Index,
        }).ToList(),
        Profile = slot.Profile.ToState(),
        NowMonitoring = slot.NowMonitoring.Select(p => p.UniqueId).ToList(),
        YouthMonitoring = slot.YouthMonitoring.Select(p => p.UniqueId).ToList(),
    }).ToList();

    private async Task SaveAsync()
    {
        // The gate lets one save run at a time, so each request carries the version returned by
        // the save before it. The career and the plan are read only once the gate is held, so a
        // queued save compares and posts the plan as it stands after the save before it, a
        // reloaded one included.
        await _saveGate.WaitAsync();
        // With no ready career loaded, there is nothing to save to: a career that is not ready
        // leaves the previous career's plan on the pitch.
        if (_loaded is not { IsReady: true } career) { _saveGate.Release(); return; }
        try
        {
            // Twinned copies are settled before anything is serialised, so the document is always
            // the twinned shape the planner presents.
            ShareTwinProfiles();

            // Skip the round trip entirely when nothing changed (re-selecting the same option, etc.).
            var json = Serialize(ToDocument());
            if (json == _lastSavedJson) return;

            var saved = await pages.SaveSquadPlannerAsync(career.Key, new SaveSquadPlannerStateRequest(json, _version));
            // The version and the last saved JSON are updated only after the gateway accepts the
            // save.
            _version = saved.Version;
            _lastSavedJson = json;
        }
        catch (GatewayException conflict) when (conflict.IsConflict)
        {
            // A newer plan was persisted elsewhere. Adopt it rather than clobbering it with ours.
            var latest = await pages.SquadPlannerAsync(career.Key);
            // The server's plan and version replace ours. Our unsaved change is dropped, not
            // merged.
            _version = latest.Version;
            var document = Parse(latest.Json);
            ApplyPlan(document);
            RefreshComputedDisplay();
            // The adopted document is recorded as saved, so the next save is skipped until
            // something changes again.
            _lastSavedJson = Serialize(document);
            StatusMessage = "The plan was changed elsewhere since this page loaded, so the newer plan has been reloaded.";
            RaiseChanged();
        }
        catch (GatewayException failure)
        {
            // On failure the version and the last saved JSON stay as they were, so the next change
            // retries against the same version.
            StatusMessage = $"The plan could not be saved: {failure.Message}";
            RaiseChanged();
        }
        finally
        {
            // The gate is released in finally, so an exception of another type does not block
            // every later save.
            _saveGate.Release();
        }
    }

    /// <summary>Selects the phase's view; all eleven panels switch together.</summary>
    public void SetPhase(ScoringPhase phase) => SetView(phase is ScoringPhase.InPossession
        ? PitchView.InPossession : PitchView.OutOfPossession);

    /// <summary>Selects the one view; all eleven panels switch together.</summary>
    public void SetView(PitchView view)
    {
        // Reselecting the current view does not touch the panels.
        if (View == view) return;
        View = view;
        foreach (var slot in Slots) slot.ShowView(view);
    }

    /// <summary>
    /// Any key other than "IP" or "OOP", null included, selects the combined view.
    /// </summary>
    [RelayCommand]
    private void SetPhaseKey(string? key) => SetView(key switch
    {
        "IP" => PitchView.InPossession, "OOP" => PitchView.OutOfPossession, _ => PitchView.Combined,
    });

    /// <summary>
    /// The transfer columns stay as they are, and only the panel columns change.
    /// </summary>
    public Task ApplyColumnsAsync(SquadStatColumnPair columns) =>
        ApplyColumnsAsync(new SquadColumnChoice(columns, TransferColumns));

    public Task ApplyColumnsAsync(SquadColumnChoice choice)
    {
        Columns = choice.Panels;
        TransferColumns = choice.Transfers;
        RefreshComputedDisplay();
        RaiseChanged();
        return SaveAsync();
    }

    public Task SetPeakChartIncludesTargetsAsync(bool include)
    {
        // An unchanged setting neither refreshes nor saves.
        if (PeakChartIncludesTargets == include) return Task.CompletedTask;
        PeakChartIncludesTargets = include;
        RefreshComputedDisplay();
        return SaveAsync();
    }

    /// <summary>Chooses one phase's position. The other phase is untouched, so the same label can
    /// hold two positions.</summary>
    public Task SetPositionAsync(SquadSlot slot, ScoringPhase phase, string? positionTypeName)
    {
        // A null position is ignored. SetRoleAsync has no such guard and passes a null role on.
        if (positionTypeName is null) return Task.CompletedTask;
        slot.SetPosition(phase, positionTypeName);
        RefreshComputedDisplay();
        RaiseChanged();
        return SaveAsync();
    }

    /// <summary>Chooses one phase's role.</summary>
    public Task SetRoleAsync(SquadSlot slot, ScoringPhase phase, string? roleId)
    {
        slot.SetRole(phase, roleId);
        RefreshComputedDisplay();
        RaiseChanged();
        return SaveAsync();
    }

    /// <summary>
    /// One phase's position and role in one go. Position first, the same order every other setter
    /// uses, so the role is set against the new position.
    /// </summary>
    public Task SetPositionAndRoleAsync(SquadSlot slot, ScoringPhase phase, string positionTypeName, string roleId)
    {
        slot.SetPosition(phase, positionTypeName);
        slot.SetRole(phase, roleId);
        RefreshComputedDisplay();
        RaiseChanged();
        return SaveAsync();
    }

    /// <summary>
    /// Stamps the requested formation's positions and places (both phases, or one) onto the eleven
    /// slots. The in-possession stamp also takes the formation's labels and ranks the squad
    /// fillers again.
    /// </summary>
    public async Task ApplyQuicksetAsync(SquadQuicksetChoice choice)
    {
        // An empty choice or an unknown formation key leaves the grid and the saved plan
        // untouched.
        if (choice.IsEmpty || SquadFormations.Find(choice.FormationKey) is not { } formation) return;

        // Zip stops at the shorter list, so if the formation has fewer panels than there are
        // slots, the extra slots are left as they are.
        foreach (var (slot, panel) in Slots.Zip(formation.Slots))
        {
            if (choice.InPossession)
            {
                // Only the in-possession stamp replaces labels.
                slot.Label = panel.Label;
                slot.SetPosition(ScoringPhase.InPossession, panel.PositionTypeName);
                slot.SetGeometry(ScoringPhase.InPossession, panel.Left, panel.Top);
            }
            if (choice.OutOfPossession)
            {
                // Out of possession takes the same position and place from the panel as in
                // possession does.
                slot.SetPosition(ScoringPhase.OutOfPossession, panel.PositionTypeName);
                slot.SetGeometry(ScoringPhase.OutOfPossession, panel.Left, panel.Top);
            }
        }

        // Re-rank in-possession squad fillers for the positions they now stand over.
        if (choice.InPossession) AssignSlotPlayers(ToSlotStates());

        StatusMessage = $"Quickset {formation.Name} {SquadFormations.PhaseSummary(choice)}. "
            + "Tap a panel's role to tweak a position, and drag a panel to move it.";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
    }

    /// <summary>
    /// The confirmation title for importing a saved tactic.
    /// </summary>
    public static string ImportTacticConfirmTitle(SavedTacticChoice tactic) => $"Import {tactic.Name}?";

    /// <summary>
    /// Imports a saved FM tactic's eleven positions, both phases, onto the planner grid: every
    /// panel takes its position, its role and where FM draws it, and who sits on the panel is
    /// ranked again. The save stays read-only; this decides nothing about the tactic in FM.
    /// </summary>
    public async Task ImportTacticAsync(SavedTacticChoice tactic)
    {
        if (_loaded is not { IsReady: true } career) return;
        var panels = SquadTacticImport.Build(await gateway.SavedTacticSlotsAsync(career.Key, tactic.Index));
        // When the panels cannot be built, nothing on the grid changes and nothing is saved.
        if (panels is null)
        {
            StatusMessage = $"{tactic.Name} could not be read: the save does not hold eleven positions the planner can draw.";
            return;
        }

        // Both phases of one panel move together, onto the slot matched to it by where the
        // planner already draws that slot in both phases.
        foreach (var (slot, panel, _) in NearestPanels(panels))
        {
            // A slot with no panel left over keeps its label, positions and places.
            slot.Label = panel.Label;
            ApplyImportedPhase(slot, ScoringPhase.InPossession, panel.InPossession);
            ApplyImportedPhase(slot, ScoringPhase.OutOfPossession, panel.OutOfPossession);
        }

        // Re-rank the squad fillers for the imported positions.
        AssignSlotPlayers(ToSlotStates());

        // Roles the planner does not know come through without an id; name them in the status.
        var missing = panels
            .SelectMany(p => new[] { p.InPossession, p.OutOfPossession })
            .Where(p => p.RoleId is null)
            .Select(p => SpacedName(p.FmRoleName))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        StatusMessage = missing.Count == 0
            ? $"Imported {tactic.Name}, both phases. Tap a panel's role to tweak it."
            : $"Imported {tactic.Name}, both phases. The planner has no {string.Join(", ", missing)} at that position, "
                + "so those panels start on the position's first role.";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
    }

    private static void ApplyImportedPhase(SquadSlot slot, ScoringPhase phase, SquadTacticPhase imported)
    {
        slot.SetPosition(phase, imported.PositionTypeName);
        slot.SetRole(phase, imported.RoleId);
        slot.SetGeometry(phase, imported.Left, imported.Top);
    }

    /// <summary>
    /// The pairing is greedy, not optimal, and ties are broken by slot row and then panel order, so
    /// the same grid and tactic always give the same pairing. The result holds min(slots, panels)
    /// pairs, and Rank is the panel's index.
    /// </summary>
    private List<(SquadSlot Slot, SquadTacticPanel Panel, int Rank)> NearestPanels(IReadOnlyList<SquadTacticPanel> panels)
    {
        // Pairs sorted by (sum of the two phases' distances, slot row, panel order) and taken
        // greedily: each panel takes the slot whose two points sit nearest to its two, jointly,
        // never committing a slot twice.
        var pairs = new List<(int Slot, int Panel, double Sum)>(Slots.Count * panels.Count);
        // Every slot is paired with every panel, so eleven of each gives 121 candidate pairs.
        for (int s = 0; s < Slots.Count; s++)
        {
            var now = Slots[s].GeometryFor(ScoringPhase.InPossession);
            var oop = Slots[s].GeometryFor(ScoringPhase.OutOfPossession);
            for (int p = 0; p < panels.Count; p++)
            {
                pairs.Add((s, p, Distance(now, panels[p].InPossession)
                    + Distance(oop, panels[p].OutOfPossession)));
            }
        }
        var taken = new bool[Slots.Count];
        var used = new bool[panels.Count];
        var result = new List<(SquadSlot Slot, SquadTacticPanel Panel, int Rank)>(panels.Count);
        foreach (var (s, p, _) in pairs.OrderBy(x => x.Sum).ThenBy(x => x.Slot).ThenBy(x => x.Panel))
        {
            // A pair is skipped once either its slot or its panel has been committed.
            if (taken[s] || used[p]) continue;
            taken[s] = used[p] = true;
            result.Add((Slots[s], panels[p], p));
        }
        return result;
    }

    /// <summary>"DefensiveWingBack" reads as the FM name it is: "Defensive Wing Back", as the
    /// import status shows it.</summary>
    private static string SpacedName(string name)
    {
        // The +2 is only a starting capacity, and the builder grows past it.
        var sb = new StringBuilder(name.Length + 2);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // A space goes before every capital letter after the first, so "DefensiveWingBack"
            // becomes "Defensive Wing Back" and "ABC" becomes "A B C".
            if (i > 0 && char.IsUpper(c)) sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static string PhaseName(ScoringPhase phase) =>
        phase is ScoringPhase.InPossession ? "in possession" : "out of possession";

    /// <summary>
    /// Copying is one-way and replaces, so the confirmation spells out which way and what it
    /// overwrites: the other phase's positions. Who sits on a panel and who is monitored are kept.
    /// </summary>
    public static string CopyPhaseConfirmTitle(ScoringPhase from) => $"Copy the shape from {PhaseName(from)}?";

    public static string CopyPhaseConfirmMessage(ScoringPhase from)
    {
        // Any phase other than InPossession counts as out of possession, so the copy always goes
        // to the other of the two.
        var to = from is ScoringPhase.InPossession ? ScoringPhase.OutOfPossession : ScoringPhase.InPossession;
        return $"Every panel {PhaseName(to)} takes the position and the place on the pitch it has {PhaseName(from)}. "
            + $"A panel keeps its {PhaseName(to)} role where the copied position offers it, and takes the first role there otherwise. "
            + "Who is in each row is kept. This cannot be undone.";
    }

    /// <summary>
    /// Copies one phase's eleven slots - position, role, place - onto the other, keeping each
    /// panel's role in the target phase. Squad players are ranked again only when in possession
    /// is the phase copied onto.
    /// </summary>
    public async Task CopyPhaseAsync(ScoringPhase from)
    {
        var to = from is ScoringPhase.InPossession ? ScoringPhase.OutOfPossession : ScoringPhase.InPossession;
        foreach (var slot in Slots)
        {
            // The target phase's role is read before its position changes, so that role is what
            // gets applied again afterwards.
            var role = slot.RoleFor(to)?.RoleId;
            slot.SetPosition(to, slot.PositionFor(from).PositionTypeName);
            slot.SetRole(to, role);
            var geometry = slot.GeometryFor(from);
            slot.SetGeometry(to, geometry.Left, geometry.Top);
        }
        // The in-possession positions changed, so the squad fillers are ranked again.
        if (to is ScoringPhase.InPossession) AssignSlotPlayers(ToSlotStates());
        StatusMessage = $"Copied the shape from {PhaseName(from)} to {PhaseName(to)}.";
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
    }

    public async Task<AddProspectResult> AddFutureProspectAsync(long uniqueId)
    {
        await EnsureLoadedAsync();
        if (_loaded is not { IsReady: true } career) return new AddProspectResult(AddProspectOutcome.Unavailable, null);
        // An existing club player is reported as AtClub before the planned check is made.
        if (_byUniqueId.ContainsKey(uniqueId)) return new AddProspectResult(AddProspectOutcome.AtClub, null);
        if (Slots.FirstOrDefault(s => s.AssignedUniqueIds.Contains(uniqueId)) is { } planned)
            return new AddProspectResult(AddProspectOutcome.AlreadyPlanned, planned.Label);

        // A target outside the loaded shortlist is read on its own.
        var source = _shortlistByUniqueId.GetValueOrDefault(uniqueId)
            ?? await ReadTargetAsync(career.Key, uniqueId);
        if (source is null) return new AddProspectResult(AddProspectOutcome.Unavailable, null);

        // Only in-possession positions are candidates for the best fit.
        var positions = Slots.Select(s => s.InPossessionPositionTypeName).ToHashSet(StringComparer.Ordinal);
        var best = SquadScoring.BestSlotPositionTypeName(source.Scores.Future, positions);
        // The first empty transfer entry wins, in slot order, among the slots at the best
        // position.
        var entry = Slots
            .Where(s => s.InPossessionPositionTypeName == best)
            .SelectMany(s => s.TransferEntries)
            .FirstOrDefault(e => e.Player is null);
        // NoRoom also covers the case where the best position matches no slot.
        if (entry is null) return new AddProspectResult(AddProspectOutcome.NoRoom, null);

        entry.Player = source;
        entry.IsManual = true;
        entry.IsFutureSeason = true;
        entry.IsProspect = true;
        RefreshComputedDisplay();
        RaiseChanged();
        await SaveAsync();
        // Targets are raised only after the save has finished.
        RaiseTargetsChanged();
        return new AddProspectResult(AddProspectOutcome.Added, SlotFor(entry)?.Label);
    }
}
