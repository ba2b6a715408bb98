/*
 * Checks how LocalPageStateStore keeps page documents under career keys. The squad planner
 * document is versioned, and a save must name the version it replaces. The regen watcher document
 * is simply overwritten. Each test makes new career keys from AppCareer.NewId, so it never meets
 * another test's documents.
 */
using FMDbApp.Services;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;

namespace Program.Tests.App;

public class LocalPageStateStoreTests
{
    [Fact]
    public async Task A_planner_save_moves_the_version_on_and_a_save_from_an_older_version_is_refused_as_a_conflict()
    {
        var store = new LocalPageStateStore(new PlayerDatabaseService());
        var career = "career:" + AppCareer.NewId();

        // Expected version 0 on a career with no planner document gives version 1; each accepted
        // save then raises it by one.
        var first = await store.SaveSquadPlannerAsync(career, new SaveSquadPlannerStateRequest("{\"a\":1}", 0));
        Assert.Equal(1, first.Version);

        var second = await store.SaveSquadPlannerAsync(career, new SaveSquadPlannerStateRequest("{\"a\":2}", 1));
        Assert.Equal(2, second.Version);

        // A writer still holding version 1 must reload first.
        var refused = await Assert.ThrowsAsync<GatewayException>(() =>
            store.SaveSquadPlannerAsync(career, new SaveSquadPlannerStateRequest("{\"a\":3}", 1)));
        // IsConflict separates a version clash from other gateway failures.
        Assert.True(refused.IsConflict);

        // The refused save left the stored document at version 2 with its JSON.
        var loaded = await store.SquadPlannerAsync(career);
        Assert.Equal(2, loaded!.Version);
        Assert.Equal("{\"a\":2}", loaded.Json);
    }

    [Fact]
    public async Task Unversioned_page_documents_are_kept_per_career_and_the_last_write_wins()
    {
        var store = new LocalPageStateStore(new PlayerDatabaseService());
        var career = "career:" + AppCareer.NewId();
        var other = "career:" + AppCareer.NewId();

        await store.SaveRegenWatcherAsync(career, "{\"marks\":[1]}");
        await store.SaveRegenWatcherAsync(career, "{\"marks\":[2]}");

        Assert.Equal("{\"marks\":[2]}", await store.RegenWatcherAsync(career));
        // A career that was never written reads null, not another career's document.
        Assert.Null(await store.RegenWatcherAsync(other));
    }
}
