/*
 * Drives the started app's native MAUI pages through its Shell and checks what a button press or
 * tap brings up: the import popup from Home, the season review's squad rows, the squad planner's
 * player picker and save pill, and the competition tracker's legs and custom board. The tests
 * share one imported career through OpenCareerAsync, where a static semaphore makes concurrent
 * callers wait so the import runs once. Every touch of a view goes through app.OnMain so it runs
 * on the app's main thread, and ShownAsync then polls the modal stack for the popup the action
 * raised. Find and Button search the visual tree by type and predicate.
 */
using CommunityToolkit.Maui.Views;
using FMDatabaseTests;
using FMDbApp;
using FMDbApp.Controls;
using FMDbApp.Popups;
using FMDbApp.Services;
using FMDbApp.ViewModels;
using FMDbApp.Views;
using FMPlayerDb;
using FMPlayerDb.Pages;
using FMPlayerDbTests;
using IxreVia.ViewModels.Competitions;
using IxreVia.ViewModels.SeasonReview;
using IxreVia.ViewModels.Squad;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.App;
using UIKit;

namespace Program.Tests.Start;

/// <summary>The page parts reached by a tap or button of the started app's native pages.</summary>
[Collection("Account server")]
public sealed partial class PageLayoutsTests(StartedApp app)
{
    [Fact]
    public async Task Home_with_a_career_open_opens_the_import_popup_from_its_button()
    {
        // A career may already be open from an earlier test, since the import is shared; the
        // returned save name is not needed here.
        await OpenCareerAsync();
        var home = await GoAsync("//Home");
        // The refresh runs before the tap so the home view model reflects the career just opened.
        await app.OnMain(() => ((HomeViewModel)home.BindingContext).RefreshCommand.ExecuteAsync(null));

        // The button is found by its visible caption, so a change to that text breaks the lookup.
        var popup = await ShownAsync<ImportPopup>(home, () => Button(home, "Load save dbs").SendClicked());

        // Closing the popup clears it off the modal stack, where later lookups search only the
        // topmost page.
        await app.OnMain(() => popup.CloseAsync());
    }

    [Fact]
    public async Task The_season_reviews_whole_squad_button_lists_each_players_appearances_minutes_and_goals()
    {
        // A career whose season stats hold one overall row for the striker: 10 starts, 900 minutes
        // and 5 goals in the 2025/26 season.
        var (path, save) = PagesTests.Career(c => QueryCareer.Insert(c, "player_season_stats", ("PlayerUniqueId", 100_000),
            ("Season", "2025/26"), ("ScopeKey", "overall"), ("GameDate", "2026-03-14"), ("Minutes", 900), ("Starts", 10), ("Goals", 5)));
        await SavePagePreparation.FileHolidayAsync(path, save, TestSave.GameDate, save + ".image", null!);
        using var database = AppCareer.Open(path);
        var (pages, careers) = (new LocalPageStateStore(database), new LocalCareerContext(database));
        // ActivatorUtilities takes the test's own database and fills the gateway's other
        // constructor arguments from the app's services, so the app's open career is left as it
        // is.
        var gateway = ActivatorUtilities.CreateInstance<LocalCareerGateway>(UIApplication.MauiApp!.Services, database);
        var review = new SeasonReviewViewModel(new SeasonReviewSource(new HolidayModeService(database), database, gateway, pages,
            careers, new SquadPlannerViewModel(gateway, pages, careers)), careers);
        // Results are carried out of the main-thread lambda in these locals and asserted after it
        // returns.
        var (shown, row) = (false, Enumerable.Empty<string?>());

        await app.OnMain(async () =>
        {
            // The page is created and driven inside OnMain so every view access runs on the app's
            // main thread.
            var page = new SeasonReviewPage(review);
            // Loading before the button press gives the squad list its rows.
            await review.EnsureLoadedAsync();
            Button(page, "Whole squad").SendClicked();
            // Single on the row grids throws unless the squad shows exactly one player.
            var squad = page.FindByName<Layout>("SquadRows");
            (shown, row) = (squad.IsVisible, squad.Children.OfType<Grid>().Single().OfType<Label>().Select(l => l.Text).ToList());
        });

        Assert.True(shown);
        // Only label positions 0, 3, 4 and 5 are compared: the name, then appearances from the 10
        // starts, the 900 minutes and the 5 goals.
        Assert.Equal(["Ann Striker", "10", "900", "5"], row.Where((_, i) => i is 0 or 3 or 4 or 5));
    }

    [Fact]
    public async Task The_squad_planners_now_row_opens_the_player_picker_and_its_head_names_the_save()
    {
        // The imported save's name, compared with the save pill at the end.
        var career = await OpenCareerAsync();
        var page = await GoAsync("//Home/" + AppShell.SquadPlannerRoute);
        var planner = (SquadPlannerViewModel)page.BindingContext;
        // The slots must be loaded before the first one is selected; Slots[0] throws on an empty
        // list.
        await app.OnMain(planner.EnsureLoadedAsync);
        // Execute is synchronous, so the lambda returns a completed task for OnMain.
        await app.OnMain(() => { planner.SelectSlotCommand.Execute(planner.Slots[0]); return Task.CompletedTask; });

        var detail = Find<SquadSlotDetailView>(page, _ => true);
        // The NOW row is the layout whose first child is the NOW label; its second child is the
        // view that carries the tap.
        var nowRow = (View)Find<Layout>(detail, l => l.Children.FirstOrDefault() is Label { Text: "NOW" }).Children[1];
        // That view must carry exactly one tap recognizer, or Single throws.
        var picker = await ShownAsync<SquadPlayerPickerPopup>(page,
            () => Tap(nowRow.GestureRecognizers.OfType<TapGestureRecognizer>().Single(), nowRow));

        await app.OnMain(() => picker.CloseAsync());
        // The save pill in the page head must name the career opened by the shared import.
        Assert.Equal(career, Find<SavePillView>(page, _ => true).SaveName);
    }

    [Fact]
    public async Task The_competition_challenge_shows_its_legs_and_progress_and_custom_can_be_picked()
    {
        await OpenCareerAsync();
        var page = await GoAsync("//Home/" + AppShell.CompetitionTrackerRoute);
        var tracker = (CompetitionTrackerViewModel)page.BindingContext;
        // The page's appearing starts the load; the legs are there once it has read the career.
        await StartedApp.Until(() => !tracker.IsBusy && tracker.Legs.Count > 0);
        // Every label text on the page, to check that each leg's eyebrow and the leg count text
        // are rendered.
        var texts = page.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList();
        Assert.NotEmpty(tracker.Legs);
        // As sets, so each expected text only has to appear somewhere among the labels, in any
        // order and ignoring repeats.
        Assert.Subset(texts.ToHashSet(), tracker.Legs.Select(l => l.Eyebrow).Append(tracker.LegCountLabel).ToHashSet());

        await app.OnMain(() =>
        {
            var picker = Find<Picker>(page, _ => true);
            // Setting SelectedItem stands in for a user's pick of the one custom template; the
            // asserts below read its effect on the view model.
            picker.SelectedItem = tracker.Templates.Single(t => t.IsCustom);
            return Task.CompletedTask;
        });

        Assert.True(tracker.IsCustom);
        // CustomBoard is looked up by its x:Name and must be visible once the custom template is
        // picked.
        Assert.True(page.FindByName<FlexLayout>("CustomBoard").IsVisible);
    }

    /// <summary>
    /// One permit, so a second caller waits until the first import has finished.
    /// </summary>
    private static readonly SemaphoreSlim Importing = new(1);
    /// <summary>
    /// Stays null if the import throws, so the next caller tries the import again.
    /// </summary>
    private static string? _career;

    /// <summary>Imports a career into the app once for these tests; its save's name.</summary>
    private static async Task<string> OpenCareerAsync()
    {
        await Importing.WaitAsync();
        try
        {
            // The ??= runs the import only while no name is cached.
            return _career ??= await StartedApp.ImportCareerAsync();
        }
        finally { Importing.Release(); }
    }

    private async Task<Page> GoAsync(string route)
    {
        // The window's page is the app shell, which does all navigation here.
        var shell = (AppShell)app.Window.Page!;
        await app.OnMain(() => shell.GoToAsync(route));
        // Read after the awaited navigation, so this is the page the route produced.
        return shell.CurrentPage;
    }

    /// <summary>Fires <paramref name="tap"/> on the main thread and waits for the popup it shows over <paramref name="page"/>.</summary>
    private async Task<T> ShownAsync<T>(Page page, Action tap) where T : Popup
    {
        await app.OnMain(() => { tap(); return Task.CompletedTask; });
        // Up to 100 checks 50 ms apart, about five seconds, before the timeout is thrown.
        for (var i = 0; i < 100; i++)
        {
            // Only the topmost modal page is searched, so a popup underneath another modal is not
            // found.
            if (page.Navigation.ModalStack.LastOrDefault()?.GetVisualTreeDescendants().OfType<T>().FirstOrDefault() is { } popup)
                return popup;
            await Task.Delay(50);
        }
        throw new TimeoutException(typeof(T).Name + " was not shown.");
    }

    /// <summary>
    /// First throws when no descendant matches, which fails the calling test.
    /// </summary>
    private static T Find<T>(Element page, Func<T, bool> match) => page.GetVisualTreeDescendants().OfType<T>().First(match);

    /// <summary>A tap as the platform reports one (MAUI keeps SendTapped internal).</summary>
    private static void Tap(TapGestureRecognizer tap, View view) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(tap, [view, null]);

    /// <summary>
    /// An exact, case-sensitive match on the button caption.
    /// </summary>
    private static Button Button(Element page, string text) => Find<Button>(page, b => b.Text == text);
}
