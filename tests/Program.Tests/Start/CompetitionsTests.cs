/*
 * Checks the imported test career's competitions in two ways. The first is the Holiday mode page's
 * rendered text, waited on until the league name appears. The second is the database service's
 * competition list, where the manager's league title counts as one win with its date and the cup
 * has none.
 */
using FMDbApp;
using FMDbApp.Services;
using FMPlayerDbTests;
using Microsoft.Extensions.DependencyInjection;
using UIKit;

namespace Program.Tests.Start;

/// <summary>The imported career's competitions, read from the game's database, and its manager's trophies, read from the save.</summary>
[Collection("Account server")]
public sealed class CompetitionsTests(StartedApp app)
{
    [Fact]
    public async Task Holiday_mode_lists_club_As_fixtures_under_the_leagues_name_with_its_table()
    {
        var shown = BlazorPagesTests.Text(await BlazorPagesTests.OpenAsync(app, AppShell.HolidayModeRoute, "HolidayModePage",
            html => html.Contains(BuildFiles.LeagueName)));

        // Tags are replaced and whitespace collapsed, so each fixture and each table row reads as
        // one single-spaced run.
        Assert.Contains($"Sat 21 Mar {BuildFiles.LeagueName} A v B", shown);
        Assert.Contains("GF GA GD Pts 1 A 0 0 0 0 0 0 0 0 2 B", shown);
    }

    [Fact]
    public async Task The_managers_league_title_reads_back_as_one_win_of_the_league()
    {
        await StartedApp.ImportCareerAsync();

        var competitions = UIApplication.MauiApp!.Services.GetRequiredService<PlayerDatabaseService>().ReadCompetitions();

        Assert.Equal([(BuildFiles.League, BuildFiles.LeagueName, 1, BuildFiles.LeagueReputation, 1, BuildFiles.WonOn), (BuildFiles.Cup, BuildFiles.CupName, 0, 0, 0, null)],
            competitions.Select(c => (c.Id, c.Name, c.Tier, c.Reputation, c.Wins, c.LatestWinDate)));
    }
}
