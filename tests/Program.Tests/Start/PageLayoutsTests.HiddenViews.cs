/*
 * UI tests of the started app for views reached only by a tap: the squad planner slot's Looking
 * for panel with its filters popup, and Home's ambitions strip with the wizard that fills it. Each
 * test opens the career and navigates there. It then drives view models and tap recognizers on the
 * main thread and polls with StartedApp.Until for the asynchronous changes. The shared-filter test
 * puts the slot's profile back in a finally block, so later tests see it as it was.
 */
using FMDbApp;
using FMDbApp.Controls;
using FMDbApp.Popups;
using FMDbApp.ViewModels;
using FMDbApp.Views;
using IxreVia.ViewModels.Ambitions;
using IxreVia.ViewModels.Squad;

namespace Program.Tests.Start;

/// <summary>The views that only the squad planner's "Looking for" tap and Home's ambitions strip show.</summary>
public sealed partial class PageLayoutsTests
{
    [Fact]
    public async Task A_slots_looking_for_opens_the_popup_listing_its_profiles_chips_and_its_x_closes_it()
    {
        await OpenCareerAsync();
        var page = await GoAsync("//Home/" + AppShell.SquadPlannerRoute);
        var planner = (SquadPlannerViewModel)page.BindingContext;
        await app.OnMain(planner.EnsureLoadedAsync);
        // The page's appearing may hold the load, which replaces the slots when it ends.
        await StartedApp.Until(() => !planner.IsLoading && planner.SquadPlayers.Count > 0);
        // The last slot is the one that gets the filter and is selected.
        var slot = planner.Slots[^1];
        await app.OnMain(() =>
        {
            // The youth tier has its age ceiling; the now tier gets a filter of its own.
            slot.Profile.Now = slot.Profile.Now with { MinEffectiveCa = 120 };
            planner.SelectSlotCommand.Execute(slot);
            return Task.CompletedTask;
        });

        // The Looking for panel is the layout inside the slot detail view whose first child is the
        // LOOKING FOR label. Its tap recognizer sits on that layout.
        var lookingFor = Find<Layout>(Find<SquadSlotDetailView>(page, _ => true), l => l.Children.FirstOrDefault() is Label { Text: "LOOKING FOR" });
        var popup = await ShownAsync<SquadProfileFiltersPopup>(page,
            () => Tap(lookingFor.GestureRecognizers.OfType<TapGestureRecognizer>().Single(), lookingFor));
        var texts = popup.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToHashSet();
        // Every chip's text and the profile's name must appear among the popup's labels.
        Assert.Subset(texts, slot.Profile.Chips.Select(c => c.Text).Append(slot.ProfileName).ToHashSet());
        // Two chips are expected: the youth tier's age ceiling and the now tier's ability floor of
        // 120.
        Assert.Equal(2, slot.Profile.Chips.Count);

        // The close control is a label, matched by its one-character text.
        var close = Find<Label>(popup, l => l.Text == "\uEB55");
        await app.OnMain(() => { Tap(close.GestureRecognizers.OfType<TapGestureRecognizer>().Single(), close); return Task.CompletedTask; });
        // The modal closes asynchronously, so the test waits for the modal stack to empty.
        await StartedApp.Until(() => page.Navigation.ModalStack.Count == 0);
        Assert.Empty(page.Navigation.ModalStack);
    }

    [Fact]
    public async Task A_slots_filter_for_now_and_youth_shows_in_its_looking_for_and_in_the_popup()
    {
        await OpenCareerAsync();
        var page = await GoAsync("//Home/" + AppShell.SquadPlannerRoute);
        var planner = (SquadPlannerViewModel)page.BindingContext;
        await app.OnMain(planner.EnsureLoadedAsync);
        await StartedApp.Until(() => !planner.IsLoading && planner.SquadPlayers.Count > 0);
        var slot = planner.Slots[^1];
        // The shared filter is kept here so the finally block can put it back even if an assertion
        // fails.
        var shared = slot.Profile.Shared;
        try
        {
            await app.OnMain(() =>
            {
                // A shared minimum of 130 must show as "Eff CA 130+" both in the panel and in the
                // popup.
                slot.Profile.Shared = shared with { MinEffectiveCa = 130 };
                planner.SelectSlotCommand.Execute(slot);
                return Task.CompletedTask;
            });

            var lookingFor = Find<Layout>(Find<SquadSlotDetailView>(page, _ => true), l => l.Children.FirstOrDefault() is Label { Text: "LOOKING FOR" });
            Assert.Contains("Eff CA 130+", lookingFor.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text));
            var popup = await ShownAsync<SquadProfileFiltersPopup>(page,
                () => Tap(lookingFor.GestureRecognizers.OfType<TapGestureRecognizer>().Single(), lookingFor));
            Assert.Contains("Eff CA 130+", popup.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text));
            // The popup is closed before the finally block restores the profile.
            await app.OnMain(() => popup.CloseAsync());
        }
        finally
        {
            await app.OnMain(() => { slot.Profile.Shared = shared; return Task.CompletedTask; });
        }
    }

    [Fact]
    public async Task Home_offers_to_set_ambitions_then_shows_the_two_added_on_the_ambitions_page_and_links_there()
    {
        await OpenCareerAsync();
        var home = await GoAsync("//Home");
        var hub = (HomeViewModel)home.BindingContext;
        await app.OnMain(() => hub.RefreshCommand.ExecuteAsync(null));
        // The season label stays empty until the refresh has read the ambitions.
        await StartedApp.Until(() => hub.Ambitions.SeasonLabel.Length > 0);
        Assert.True(hub.Ambitions.HasNone && Button(home, "Set ambitions").IsVisible);

        await app.OnMain(() => { Button(home, "Set ambitions").SendClicked(); return Task.CompletedTask; });
        await StartedApp.Until(() => home.Navigation.NavigationStack[^1] is AmbitionsPage);
        var page = Assert.IsType<AmbitionsPage>(home.Navigation.NavigationStack[^1]);
        var ambitions = (AmbitionsViewModel)page.BindingContext;
        // Opening the wizard before the page has read the ambitions would leave it nothing to judge.
        await StartedApp.Until(() => !ambitions.IsBusy && !ambitions.HasStatus);
        // Two league ambitions are added, with values 4 and 2. Each is added by opening the
        // wizard, choosing the kind, entering the value, stepping forward twice and adding. The
        // test waits for the wizard to close before starting the next one.
        foreach (var places in new[] { "4", "2" })
        {
            await ShownAsync<AmbitionWizardPopup>(page, () => Button(page, "Add an ambition").SendClicked());
            await app.OnMain(async () =>
            {
                ambitions.SelectKindCommand.Execute("league");
                ambitions.ValueText = places;
                ambitions.NextCommand.Execute(null);
                ambitions.NextCommand.Execute(null);
                await ambitions.AddCommand.ExecuteAsync(null);
            });
            await StartedApp.Until(() => page.Navigation.ModalStack.Count == 0);
        }

        await GoAsync("//Home");
        // Home drops a refresh while its last load (the squad's match counts) still runs, so it is
        // asked again until the strip has both.
        for (var i = 0; i < 120 && hub.AmbitionTiles.Count < 2; i++)
        {
            await app.OnMain(() => hub.RefreshCommand.ExecuteAsync(null));
            await Task.Delay(500);
        }
        // Read on the main thread, once the view model's change has reached the bound views.
        var texts = new HashSet<string>();
        await app.OnMain(() => { texts = home.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToHashSet(); return Task.CompletedTask; });
        // Each ambition tile's sentence and the "All ambitions · 2" link must be on screen.
        Assert.Subset(texts, hub.AmbitionTiles.Select(t => t.Sentence).Append("All ambitions · 2").ToHashSet());
        var all = Find<Label>(home, l => l.Text == "All ambitions · 2");
        await app.OnMain(() => { Tap(all.GestureRecognizers.OfType<TapGestureRecognizer>().Single(), all); return Task.CompletedTask; });
        // Tapping the link must push a new Ambitions page rather than return to the one opened
        // earlier.
        await StartedApp.Until(() => home.Navigation.NavigationStack[^1] is AmbitionsPage shown && shown != page);
        Assert.NotSame(page, Assert.IsType<AmbitionsPage>(home.Navigation.NavigationStack[^1]));
    }
}
