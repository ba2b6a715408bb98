/*
 * Checks ContractTimeline's grouping of planned squad players and staff by position group or
 * department, the urgency mark on each deal, and the counts of deals running out, where staff
 * count only when kept.
 */
using IxreVia.Contracts.Staff;
using IxreVia.ViewModels.Contracts;
using IxreVia.ViewModels.Squad;

namespace Program.Tests.ViewModels;

public class ContractsTests
{
    [Fact]
    public async Task The_planned_squad_and_the_staff_run_out_by_group_marked_by_how_soon_and_a_past_deal_is_left_out()
    {
        var keeper = SquadData.Player(1, "Keeper", 130, "Goalkeeper");
        var striker = SquadData.Player(3, "First Striker", 160, "Striker");
        var gone = SquadData.Player(2, "Second Striker", 150, "Striker");
        (keeper.Row.ContractExpiryDate, striker.Row.ContractExpiryDate, gone.Row.ContractExpiryDate) = ("2026-06-30", "2027-06-30", "2025-06-30");
        var planner = new SquadPlannerViewModel(SquadData.Gateway(keeper, gone, striker), new VersionedPages(), new OpenCareer());
        await planner.EnsureLoadedAsync();
        var today = new OpenCareer().Current.SaveGameDate!.Value;

        var squad = ContractTimeline.Squad(planner.Slots, today);
        var staff = ContractTimeline.Staff(
        [
            new StaffRow { StaffId = 5, Name = "Hal Coach", JobCode = 2, ContractExpiryDate = "2027-01-31" },
            new StaffRow { StaffId = 6, Name = "Ivy Physio", JobCode = 12, ContractExpiryDate = "2026-02-28" },
        ], kept: [5], today);

        // The keeper's nearer expiry is marked 2, the striker's later one 1, and the expired
        // striker does not appear.
        Assert.Equal([("Goalkeepers", 1L, 2), ("Attackers", 3L, 1)], squad.SelectMany(g => g.Lines.Select(l => (g.Title, l.Id, l.Urgency))));
        // The two squad deals give one count in each window.
        Assert.Equal(new ContractCounts(1, 1), ContractTimeline.Count(squad));
        Assert.Equal([("Coaching", "Hal Coach", true), ("Medical and sports science", "Ivy Physio", false)],
            staff.SelectMany(g => g.Lines.Select(l => (g.Title, l.Name, l.IsKept))));
        // Only kept staff count: the coach's deal within two years, not the physio's within the year.
        Assert.Equal(new ContractCounts(0, 1), ContractTimeline.Count(staff));
    }
}
