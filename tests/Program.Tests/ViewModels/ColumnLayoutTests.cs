/*
 * Checks that the player search's column choices persist through shared JSON settings: the
 * visibility saved by one search view model is restored by the next, stored layouts carry a
 * version that decides how they load, and column presets are matched by name regardless of case.
 */
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using IxreVia.ViewModels.Settings;

namespace Program.Tests.ViewModels;

public class ColumnLayoutTests
{
    /// <summary>
    /// Each search gets fresh stores over the given settings, so two searches share only what was
    /// saved.
    /// </summary>
    private static PlayerSearchViewModel Search(JsonSettings settings) =>
        new(null!, new OpenCareer(), new ColumnLayoutStore(settings), new ColumnPresetStore(settings), null!);

    [Fact]
    public async Task A_hidden_column_stays_hidden_in_the_next_search()
    {
        var settings = new JsonSettings();
        var first = Search(settings);
        var age = first.Catalogue.First(c => c.Property == nameof(PlayerRow.Age));
        Assert.True(first.IsColumnVisible(age));

        first.SetColumnVisible(age, false);
        await first.SaveColumnsAsync();

        var next = Search(settings);
        await next.RestoreColumnsAsync();
        Assert.False(next.IsColumnVisible(age));
    }

    [Fact]
    public async Task An_older_layout_drops_its_skill_columns_and_one_of_an_unknown_version_is_ignored()
    {
        var settings = new JsonSettings();
        var store = new ColumnLayoutStore(settings);

        settings.Values[ColumnLayoutStore.PlayerSearchKey] =
            """{"Version":2,"SavedUtc":"2026-01-01T00:00:00Z","Columns":{"Pos:Skill:Pace":true,"Age":false}}""";
        Assert.Equal(new Dictionary<string, bool> { ["Age"] = false }, await store.LoadAsync());

        settings.Values[ColumnLayoutStore.PlayerSearchKey] =
            """{"Version":9,"SavedUtc":"2026-01-01T00:00:00Z","Columns":{"Age":false}}""";
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task A_preset_saved_under_a_name_differing_only_in_case_replaces_the_old_one()
    {
        var presets = new ColumnPresetStore(new JsonSettings());

        // A name of only spaces is refused, and names differing in case replace each other,
        // keeping the later spelling and columns.
        Assert.True(await presets.TrySaveAsync("  Scouting ", new Dictionary<string, bool> { ["Age"] = true }));
        Assert.True(await presets.TrySaveAsync("SCOUTING", new Dictionary<string, bool> { ["Age"] = false }));
        Assert.False(await presets.TrySaveAsync("   ", new Dictionary<string, bool> { ["Age"] = true }));

        var saved = Assert.Single(await presets.LoadAsync());
        Assert.Equal("SCOUTING", saved.Name);
        Assert.False(saved.Columns["Age"]);
    }
}
