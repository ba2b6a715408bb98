using System.Net;
using System.Text.RegularExpressions;
using FMDbApp;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class PlayerSearchTests(StartedApp app)
{
    [Fact]
    public async Task Player_search_opened_from_home_lists_the_imported_careers_players_with_no_filter_set()
    {
        // The grid's rows, each a name cell, come in a render after the match count's.
        var html = await BlazorPagesTests.OpenAsync(app, AppShell.PlayerSearchRoute, "PlayerSearchPage", html => html.Contains("fm-name-text"));

        Assert.Equal(["Ann Striker"], Regex.Matches(html, "class=\"fm-name-text\">([^<]*)<").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
        Assert.Contains("1 players match at Striker", html);
        Assert.DoesNotContain("Filters (", html);
    }
}
