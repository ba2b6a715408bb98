/*
 * Opens the squad planner on the imported career and waits for a filled plan. It then asks to
 * clear the plan with the host's answer already queued, so the confirmation is answered without a
 * person, and waits until no slot entry holds a player.
 */
using FMDbApp;
using IxreVia.ViewModels.Squad;
using UIKit;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class HostDialogTests(StartedApp app)
{
    [Fact]
    public async Task The_squad_planners_clear_is_confirmed_through_the_host_and_empties_the_plan()
    {
        await StartedApp.ImportCareerAsync();
        var shell = Assert.IsType<AppShell>(app.Window.Page);
        SquadPlannerViewModel planner = null!;
        await app.OnMain(async () =>
        {
            await shell.GoToAsync("//Home/" + AppShell.SquadPlannerRoute);
            planner = (SquadPlannerViewModel)shell.CurrentPage.BindingContext;
        });
        var picked = () => planner.Slots.SelectMany(s => s.AllEntries).Count(e => e.Player is not null);
        // The plan loads asynchronously, so the test polls until loading has ended and at least
        // one player is picked.
        await StartedApp.Until(() => !planner.IsLoading && picked() > 0);
        Assert.True(picked() > 0, planner.StatusMessage);

        // The page asks "Clear every player?" (Clear / Cancel); the host answers with the queued line.
        UIApplication.Answer("Clear");
        await app.OnMain(() => { planner.RequestClearSelectionsCommand.Execute(null); return Task.CompletedTask; });
        await StartedApp.Until(() => picked() == 0);

        Assert.Equal(0, picked());
    }
}
