/*
 * Smoke tests of the started app: Shell routes, phone pairing over the pocket HTTP server, and
 * view models built on a test's own career database. The route test finds every const field of
 * AppShell whose name ends in Route and navigates to each one, so a new route constant is covered
 * with no change here. The pairing test opens the setup popup, follows its button to the link
 * popup, reads the code off it and calls the server as a phone would. The later tests build their
 * view models with ActivatorUtilities, passing a database of their own while the app's services
 * fill the rest, so the app's open career is left alone.
 */
using System.Net;
using System.Net.Http.Json;
using FMDatabaseTests;
using FMDbApp;
using FMDbApp.Services;
using FMDbApp.Services.Pocket;
using FMDbApp.ViewModels;
using FMDbApp.Views;
using FMDbApp.Popups;
using FMPlayerDbTests;
using Huddle.Server;
using FMPlayerDb;
using FMPlayerDb.Pages;
using IxreVia.Contracts.Pocket;
using IxreVia.ViewModels.Squad;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.App;
using Program.Tests.Application;
using Program.Tests.Contracts;
using Program.Tests.FMPlayerDb;
using UIKit;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class StartTests(StartedApp app)
{
    [Fact]
    public async Task The_window_opens_on_Home_every_route_creates_its_page_and_an_imported_career_shows()
    {
        var shell = Assert.IsType<AppShell>(app.Window.Page);
        // Home must be the Shell's current page at start, bound to its home view model.
        var hub = Assert.IsType<HomeViewModel>(Assert.IsType<HomePage>(shell.CurrentPage).BindingContext);
        await app.OnMain(() => hub.RefreshCommand.ExecuteAsync(null));
        // No database is expected to be loaded before this test's own import.
        Assert.False(hub.IsDatabaseLoaded);

        // Literal fields are the const strings, each a route appended under Home.
        foreach (var route in typeof(AppShell).GetFields().Where(f => f.IsLiteral && f.Name.EndsWith("Route")).Select(f => (string)f.GetValue(null)!))
        {
            Page? page = null;
            await app.OnMain(async () => { await shell.GoToAsync("//Home/" + route); page = shell.CurrentPage; });
            // Each route's page type is the route name plus "Page", except Intake, which maps to
            // IntakeReviewPage; the message names the route and the page type found.
            Assert.True(page!.GetType().Name == (route == "Intake" ? "IntakeReviewPage" : route + "Page"), $"{route}: {page.GetType().Name}");
        }

        await StartedApp.ImportCareerAsync();
        await app.OnMain(() => hub.RefreshCommand.ExecuteAsync(null));
        Assert.True(hub.IsDatabaseLoaded);
        // The open career's label begins with "Career", the name the import gives the save.
        Assert.StartsWith("Career", hub.SaveName);
    }

    [Fact]
    public async Task A_phone_pairs_with_the_code_and_lists_careers_with_its_token_only()
    {
        var services = UIApplication.MauiApp!.Services;
        var server = services.GetRequiredService<IMobileServer>();
        // Requests go straight to the pocket server's own address and port.
        using var http = new HttpClient { BaseAddress = new Uri($"http://{server.HttpApi!.IpAddress}:{server.HttpApi.Port}") };
        // The setup popup's "Link a phone…" button opens the pocket link popup, which shows the code.
        _ = services.GetRequiredService<PluginSetupDialogService>().ShowAsync();
        (PluginSetupPopup setup, PocketLinkPopup link) shown = default;
        await app.OnMain(async () =>
        {
            // Shown polls the modal stack, so this waits for the setup popup to appear.
            var setup = await Shown<PluginSetupPopup>();
            setup.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Link a phone…").SendClicked();
            shown = (setup, await Shown<PocketLinkPopup>());
        });
        // The code is the only label with font size 28; its spaces are removed before the code is
        // sent.
        var code = shown.link.GetVisualTreeDescendants().OfType<Label>().Single(l => l.FontSize == 28).Text.Replace(" ", "");

        // Pairs with the code under a device name; the reply carries the token.
        var paired = await http.PostAsJsonAsync("/pocket/pair", new PocketPairRequest(code, "Test phone"));
        var token = (await paired.Content.ReadFromJsonAsync<PocketPairReply>())!.Token;
        // The token goes in the X-Pocket-Token header.
        using var careers = new HttpRequestMessage(HttpMethod.Get, "/pocket/careers") { Headers = { { "X-Pocket-Token", token } } };
        var listed = await http.SendAsync(careers);

        Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
        Assert.NotNull((await listed.Content.ReadFromJsonAsync<PocketCareerListDto>())!.Careers);
        // The same request without the token must be refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/pocket/careers")).StatusCode);
        // The link popup sits above the setup popup, so it is closed first.
        await app.OnMain(async () => { await shown.link.CloseAsync(); await shown.setup.CloseAsync(); });
    }

    /// <summary>The popup of type <typeparamref name="T"/> once it is shown on top of the window's modal stack.</summary>
    private async Task<T> Shown<T>() where T : Element
    {
        T? popup;
        // There is no time limit: the loop checks the top of the window's modal stack every 20 ms
        // until the popup appears.
        while ((popup = app.Window.Page!.Navigation.ModalStack.LastOrDefault()?.GetVisualTreeDescendants().OfType<T>().FirstOrDefault()) is null)
            await Task.Delay(20);
        return popup;
    }

    [Fact]
    public async Task A_players_page_reads_him_from_the_open_career_scores_him_and_prices_him()
    {
        // A career holding one striker with id 7 and a save transfer value of 2,000,000 pounds.
        using var database = AppCareer.Open(QueryCareer.Create(c =>
            ApplicationRows.Insert(c, ApplicationRows.Striker(7), ("SaveTransferValueGbp", 2_000_000))));
        // The page's view model, with every service the app gives it but the database, which is the
        // test's own, so the app's open career is left as it is.
        var page = ActivatorUtilities.CreateInstance<PlayerInformationViewModel>(UIApplication.MauiApp!.Services, database);

        // PlayerId is set on the main thread, and the asserts below read the player the view model
        // loaded for it.
        await app.OnMain(() => { page.PlayerId = "7"; return Task.CompletedTask; });

        Assert.Equal("Player 7", page.Player!.Name);
        Assert.StartsWith("Player 7 · ", page.StatusMessage);
        // Striker must come first among the position scores.
        Assert.Equal("Striker", page.TopPositionScores[0].Score.Label);
        // The likely price is the save's transfer value, formatted with group separators by N0.
        Assert.Equal($"£{2_000_000:N0}", page.LikelyPriceText);
    }

    [Fact]
    public async Task The_season_being_played_is_reviewed_from_the_filed_holiday_view_and_the_seasons_lines()
    {
        var (path, save) = PagesTests.Career(c => QueryCareer.Insert(c, "player_season_stats", ("PlayerUniqueId", 100_000),
            ("Season", "2025/26"), ("ScopeKey", "overall"), ("GameDate", "2026-03-14"), ("Minutes", 900), ("Starts", 10), ("Goals", 5)));
        // Filed must be true for the review source to find a holiday view to read.
        Assert.True((await SavePagePreparation.FileHolidayAsync(path, save, TestSave.GameDate, save + ".image", null!)).Filed);
        using var database = AppCareer.Open(path);
        var (pages, careers) = (new LocalPageStateStore(database), new LocalCareerContext(database));
        var gateway = ActivatorUtilities.CreateInstance<LocalCareerGateway>(UIApplication.MauiApp!.Services, database);
        var review = new SeasonReviewSource(new HolidayModeService(database), database, gateway, pages, careers,
            new SquadPlannerViewModel(gateway, pages, careers));

        // 2025 names the 2025/26 season.
        var season = await review.ReadAsync(2025);

        // Appearances come from the 10 starts in the season's row.
        Assert.Equal([("Ann Striker", 10, 900, 5)], season.Squad.Select(p => (p.Name, p.Appearances, p.Minutes, p.Goals)));
        // The filed season is the only one listed.
        Assert.Equal([2025], await review.SeasonsAsync());
        // The page state store holds the reviewed season under the current career's key, as a
        // quoted string.
        Assert.Contains("\"2025\"", await pages.SeasonReviewAsync(careers.Current.Key));
    }

    [Fact]
    public async Task The_youth_intake_review_lists_the_boys_of_the_intake_page_the_import_filed()
    {
        // A save file on disk, whose stamp keys the filed page document.
        var save = TestSave.Write(Path.Combine(TestFolders.Scratch(), "Career.fm"));
        // An empty career, so any rows the review lists come only from the filed page.
        using var database = AppCareer.Open(QueryCareer.Create(_ => { }));
        // Filed as the import's Youth Intake page files its reading of a save whose intake is in the squad.
        var snapshot = IntakeSnapshotTests.Unsigned(IntakeSnapshotTests.Boy(5, "Somewhere"), IntakeSnapshotTests.Boy(6, "Elsewhere"));
        // Filed under the intake kind for this save and its stamp.
        SavePageDocuments.Write(database.DatabasePath, SavePagePreparation.IntakeKind, save, SavePageDocuments.SaveStamp(save),
            new IntakePageDocument(snapshot, IntakeSnapshotMapper.ToDto(snapshot, SaveIntakeService.RenderReference(0), null), null!, 0));
        var services = UIApplication.MauiApp!.Services;
        // The documents service shares the test's database, so the review reads the page just
        // filed.
        var review = ActivatorUtilities.CreateInstance<IntakeReviewViewModel>(services, database,
            ActivatorUtilities.CreateInstance<SavePageDocumentsService>(services, database));

        await app.OnMain(review.RefreshAsync);

        Assert.Equal(["Boy 5", "Boy 6"], review.Rows.Select(r => r.Player.Name));
        // The phase and status expected for an intake read from the filed page.
        Assert.Equal(("Intake in the youth squad, awaiting contracts", "read"), (review.Phase, review.Status));
    }
}
