using FMDbApp;
using FMPlayerDbTests;

namespace Program.Tests.Start;

/// <summary>The imported career's competitions, read from the game's database.</summary>
[Collection("Account server")]
public sealed class CompetitionsTests(StartedApp app)
{
    [Fact]
    public async Task Holiday_mode_lists_club_As_fixtures_under_the_leagues_name_with_its_table()
    {
        var shown = BlazorPagesTests.Text(await BlazorPagesTests.OpenAsync(app, AppShell.HolidayModeRoute, "HolidayModePage",
            html => html.Contains(BuildFiles.LeagueName)));

        Assert.Contains($"Sat 21 Mar {BuildFiles.LeagueName} A v B", shown);
        Assert.Contains("GF GA GD Pts 1 A 0 0 0 0 0 0 0 0 2 B", shown);
    }
}
