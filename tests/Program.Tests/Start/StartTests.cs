using System.Net;
using System.Net.Http.Json;
using FMDatabaseTests;
using FMDbApp;
using FMDbApp.Services;
using FMDbApp.Services.Pocket;
using FMDbApp.ViewModels;
using FMDbApp.Views;
using FMPlayerDbTests;
using Huddle.Server;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Pocket;
using Program.Tests.Contracts;
using UIKit;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class StartTests(StartedApp app) : IClassFixture<StartedApp>
{
    [Fact]
    public async Task The_window_opens_on_Home_every_route_creates_its_page_and_an_imported_career_shows()
    {
        var shell = Assert.IsType<AppShell>(app.Window.Page);
        var hub = Assert.IsType<HomeViewModel>(Assert.IsType<HomePage>(shell.CurrentPage).BindingContext);
        await app.OnMain(() => hub.RefreshCommand.ExecuteAsync(null));
        Assert.False(hub.IsDatabaseLoaded);

        foreach (var route in typeof(AppShell).GetFields().Where(f => f.IsLiteral && f.Name.EndsWith("Route")).Select(f => (string)f.GetValue(null)!))
        {
            Page? page = null;
            await app.OnMain(async () => { await shell.GoToAsync("//Home/" + route); page = shell.CurrentPage; });
            Assert.True(page!.GetType().Name == (route == "Intake" ? "IntakeReviewPage" : route + "Page"), $"{route}: {page.GetType().Name}");
        }

        var root = TestFolders.Scratch();
        var save = BuildFiles.Save(Path.Combine(root, "Career.fm"), TestSave.GameDate);
        await UIApplication.MauiApp!.Services.GetRequiredService<DatabaseBuildService>().OpenOrBuildAsync(
            new FmDatabaseVersion(BuildFiles.Version, BuildFiles.GameDatabase(root)), new SaveGameFile(save, "Career", DateTime.Now));
        await app.OnMain(() => hub.RefreshCommand.ExecuteAsync(null));
        Assert.True(hub.IsDatabaseLoaded);
        Assert.StartsWith("Career", hub.SaveName);
    }

    [Fact]
    public async Task A_phone_pairs_with_the_code_and_lists_careers_with_its_token_only()
    {
        var services = UIApplication.MauiApp!.Services;
        var server = services.GetRequiredService<IMobileServer>();
        using var http = new HttpClient { BaseAddress = new Uri($"http://{server.HttpApi!.IpAddress}:{server.HttpApi.Port}") };
        var code = services.GetRequiredService<PocketLinks>().NewCode();

        var paired = await http.PostAsJsonAsync("/pocket/pair", new PocketPairRequest(code, "Test phone"));
        var token = (await paired.Content.ReadFromJsonAsync<PocketPairReply>())!.Token;
        using var careers = new HttpRequestMessage(HttpMethod.Get, "/pocket/careers") { Headers = { { "X-Pocket-Token", token } } };
        var listed = await http.SendAsync(careers);

        Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
        Assert.NotNull((await listed.Content.ReadFromJsonAsync<PocketCareerListDto>())!.Careers);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/pocket/careers")).StatusCode);
    }
}
