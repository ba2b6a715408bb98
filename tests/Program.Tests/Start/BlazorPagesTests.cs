using System.Text.RegularExpressions;
using FMDbApp;
using UIKit;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class BlazorPagesTests(StartedApp app)
{
    [Fact]
    public async Task Staff_search_opened_from_home_renders_the_imported_careers_coach_into_its_host_page()
    {
        var shown = Text(await OpenAsync(app, AppShell.StaffSearchRoute, "StaffSearchPage", html => Text(html).Contains("Coach Club A 120 150")));

        Assert.Contains("1 staff in the save", shown);
        Assert.Contains("Coach Club A 120 150", shown);
    }

    /// <summary>
    /// Imports the test career, opens <paramref name="route"/> from Home and returns the markup its web
    /// view wrote into the host page once <paramref name="rendered"/> holds for it (or after 30 seconds).
    /// </summary>
    internal static async Task<string> OpenAsync(StartedApp app, string route, string page, Func<string, bool> rendered)
    {
        await StartedApp.ImportCareerAsync();
        var file = Path.Combine(UIApplication.DataFolder, "web", page + ".html");
        if (File.Exists(file))
            File.Delete(file);

        var shell = (Shell)app.Window.Page!;
        await app.OnMain(async () =>
        {
            await shell.GoToAsync("//Home");
            await shell.GoToAsync("//Home/" + route);
        });

        var html = "";
        for (var wait = 0; wait < 300 && !rendered(html); wait++)
        {
            await Task.Delay(100);
            html = File.Exists(file) ? File.ReadAllText(file) : "";
        }
        return html;
    }

    /// <summary>The page's text as shown: its host page with the component's markup, tags left out.</summary>
    internal static string Text(string html) => Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), @"\s+", " ");
}
