using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using FMDbApp;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Radzen.Blazor;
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

    [Fact]
    public async Task Player_search_draws_its_chart_of_the_listed_players()
    {
        await OpenAsync(app, AppShell.PlayerSearchRoute, "PlayerSearchPage", html => html.Contains("fm-name-text"));

        var shown = Text(await ClickAsync(app, "Chart", "PlayerSearchPage", html => html.Contains("plotted")));

        Assert.Contains("of 1 player plotted", shown);
        Assert.DoesNotContain("could not be drawn", shown);
        Assert.Contains("Ann Striker", shown);
    }

    /// <summary>
    /// Clicks the shown page's button named <paramref name="text"/>, as the web view's script hands a click
    /// to a button its renderer rendered, and reads the host page as <see cref="ReadAsync"/> does.
    /// </summary>
    private static async Task<string> ClickAsync(StartedApp app, string text, string page, Func<string, bool> rendered)
    {
        await app.OnMain(() =>
        {
            var view = ((Shell)app.Window.Page!).CurrentPage.GetVisualTreeDescendants().OfType<BlazorWebView>().Single();
            var renderer = (Renderer)view.Handler!.GetType().GetField("renderer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view.Handler)!;
            var components = (IDictionary)typeof(Renderer).GetField("_componentStateById", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(renderer)!;
            var button = components.Values.Cast<ComponentState>().Select(c => c.Component).OfType<RadzenButton>().Single(b => b.Text == text && !b.Disabled);
            return renderer.Dispatcher.InvokeAsync(() => button.OnClick(new MouseEventArgs()));
        });
        return await ReadAsync(page, rendered);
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
        return await ReadAsync(page, rendered);
    }

    /// <summary>The markup the web view wrote into <paramref name="page"/>'s host page once <paramref name="rendered"/> holds for it (or after 30 seconds).</summary>
    private static async Task<string> ReadAsync(string page, Func<string, bool> rendered)
    {
        var file = Path.Combine(UIApplication.DataFolder, "web", page + ".html");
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
