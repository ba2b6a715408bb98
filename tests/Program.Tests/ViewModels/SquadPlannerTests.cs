/*
 * Drives SquadPlannerViewModel against the in-test hosts to check how it fills slots on load and
 * how it files its plan in a VersionedPages store. Each planner test builds a planner over a
 * gateway of four fixed players and awaits EnsureLoadedAsync before any edit. It then reads slots
 * back through the Slot helper, or reads the store's KnownVersions and Version. The
 * overlapping-save cases hold saves open with the store's Hold and release them before awaiting,
 * and a fresh planner loaded over the same store shows what was filed. The last test checks
 * SlotProfile.CopyFrom on its own.
 */
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Squad;

namespace Program.Tests.ViewModels;

public class SquadPlannerTests
{
    /// <summary>
    /// The strikers' abilities (150, 160, 120 for ids 2, 3, 4) are not in id order, so placing by
    /// strength shows up as id 3 ahead of id 2.
    /// </summary>
    private static readonly (IxreVia.Contracts.Squad.SquadMemberDto, IxreVia.Contracts.PlayerRow, IxreVia.Contracts.Squad.SquadPlayerScoresDto)[] Players =
    [
        SquadData.Player(1, "Keeper", 130, "Goalkeeper"),
        SquadData.Player(2, "Second Striker", 150, "Striker"),
        SquadData.Player(3, "First Striker", 160, "Striker"),
        SquadData.Player(4, "Third Striker", 120, "Striker"),
    ];

    /// <summary>
    /// Returns the nth slot, in Slots order, whose in-possession position type matches; ElementAt
    /// throws if there are fewer such slots, which fails the test.
    /// </summary>
    private static SquadSlot Slot(SquadPlannerViewModel planner, string positionTypeName, int nth = 0) =>
        planner.Slots.Where(s => s.InPossessionPositionTypeName == positionTypeName).ElementAt(nth);

    [Fact]
    public async Task Loading_fills_each_slots_first_row_from_the_squad_strongest_first_and_files_the_plan()
    {
        var pages = new VersionedPages();
        var planner = new SquadPlannerViewModel(SquadData.Gateway(Players), pages, new OpenCareer());

        await planner.EnsureLoadedAsync();

        Assert.Equal(1, Slot(planner, "Goalkeeper").NowEntries[0].Player?.UniqueId);
        // The strongest striker (id 3, ability 160) takes the first striker slot and id 2 (ability
        // 150) the second; no assert here names a slot for id 4 (ability 120).
        Assert.Equal(3, Slot(planner, "Striker", 0).NowEntries[0].Player?.UniqueId);
        Assert.Equal(2, Slot(planner, "Striker", 1).NowEntries[0].Player?.UniqueId);
        // The first load files the plan once, against the empty store's version.
        Assert.Equal([0L], pages.KnownVersions);
        // The accepted save raises the store's version from 0 to 1.
        Assert.Equal(1, pages.Version);
    }

    [Fact]
    public async Task Each_save_carries_the_version_the_last_returned_and_a_stale_planner_adopts_the_newer_plan()
    {
        var pages = new VersionedPages();
        var gateway = SquadData.Gateway(Players);
        var mine = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await mine.EnsureLoadedAsync();

        var elsewhere = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await elsewhere.EnsureLoadedAsync();
        // The second planner reads the filed plan as saved and files nothing on load.
        Assert.Equal([0L], pages.KnownVersions);

        // This edit is saved claiming version 1, which matches the store, so it is accepted and
        // the version becomes 2.
        await elsewhere.ApplyAssignmentAsync(Slot(elsewhere, "Striker", 0).NowEntries[0], 4);
        Assert.Equal([0L, 1L], pages.KnownVersions);
        Assert.Equal(2, pages.Version);

        // This planner still knows version 1, so its save is refused and the newer plan comes in.
        await mine.ApplyAssignmentAsync(Slot(mine, "Goalkeeper").NowEntries[0], 2);
        // The refused attempt is still recorded, because the store logs the claimed version before
        // checking it; the version stays at 2.
        Assert.Equal([0L, 1L, 1L], pages.KnownVersions);
        Assert.Equal(2, pages.Version);
        Assert.Equal(4, Slot(mine, "Striker", 0).NowEntries[0].Player?.UniqueId);
        // The goalkeeper edit made against the old plan is not kept, so the adopted plan still has
        // id 1 in goal.
        Assert.Equal(1, Slot(mine, "Goalkeeper").NowEntries[0].Player?.UniqueId);
        Assert.Contains("reloaded", mine.StatusMessage);

        // The adopted plan's version is the one the next save carries.
        await mine.ApplyAssignmentAsync(Slot(mine, "Striker", 1).NowEntries[0], 4);
        Assert.Equal(2, pages.KnownVersions[^1]);
        // The claim of 2 matches the store, so the version moves to 3.
        Assert.Equal(3, pages.Version);
    }

    [Fact]
    public async Task An_edit_undone_while_its_save_is_in_flight_leaves_the_shown_plan_filed()
    {
        var pages = new VersionedPages();
        var gateway = SquadData.Gateway(Players);
        var planner = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await planner.EnsureLoadedAsync();

        // Until Hold completes, every save waits inside the store, so the undo is issued while the
        // first save is still in flight.
        pages.Hold = new TaskCompletionSource();
        var edit = planner.SetPeakChartIncludesTargetsAsync(true);
        var undo = planner.SetPeakChartIncludesTargetsAsync(false);
        pages.Hold.SetResult();
        await Task.WhenAll(edit, undo);

        // A new planner sees only what the store filed, so this checks the filed plan and not the
        // first planner's memory.
        var reread = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await reread.EnsureLoadedAsync();
        Assert.False(reread.PeakChartIncludesTargets);
    }

    [Fact]
    public async Task A_save_queued_behind_a_refused_one_keeps_the_adopted_plan_filed()
    {
        var pages = new VersionedPages();
        var gateway = SquadData.Gateway(Players);
        var mine = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await mine.EnsureLoadedAsync();
        var elsewhere = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await elsewhere.EnsureLoadedAsync();
        await elsewhere.ApplyAssignmentAsync(Slot(elsewhere, "Striker", 0).NowEntries[0], 4);

        // The first save is refused once let go, and the second waits behind it.
        pages.Hold = new TaskCompletionSource();
        // This save claims version 1 while the store is at 2, so it is refused once Hold is
        // released.
        var refused = mine.SetPeakChartIncludesTargetsAsync(true);
        var queued = mine.ApplyAssignmentAsync(Slot(mine, "Goalkeeper").NowEntries[0], 2);
        pages.Hold.SetResult();
        await Task.WhenAll(refused, queued);

        var reread = new SquadPlannerViewModel(gateway, pages, new OpenCareer());
        await reread.EnsureLoadedAsync();
        // Both the refused planner and a fresh read show id 4 in the first striker slot, so the
        // queued save did not file the stale plan over the adopted one.
        Assert.Equal(4, Slot(mine, "Striker", 0).NowEntries[0].Player?.UniqueId);
        Assert.Equal(4, Slot(reread, "Striker", 0).NowEntries[0].Player?.UniqueId);
    }

    [Fact]
    public void Copying_one_tier_of_a_profile_keeps_the_shared_filters_on_the_other_tier()
    {
        // Only the shared filters carry a minimum effective ability of 120, and the profile copied
        // from is a default one.
        var profile = new SlotProfile { Shared = ProfileFilters.Empty with { MinEffectiveCa = 120 } };

        profile.CopyFrom(new SlotProfile(), now: true, youth: false);

        // The youth tier was not copied, so its filters still show the shared value of 120.
        Assert.Equal(120, profile.Youth.MinEffectiveCa);
    }
}
