/*
 * Checks the similar players view model against a copy of the imported career database with two
 * players added from the striker's row: one a point of pace away, and one far off on four
 * attributes. The copy is built over a DuckDB connection with its filter tables rebuilt, then
 * released and reopened as an app career, so the view model reads its own database. Ranking from
 * the striker puts the near player first, and ranking from the near player puts the striker before
 * the far one.
 */
using System.Data.Common;
using FMDatabaseTests;
using FMDbApp.Services;
using FMDbApp.ViewModels;
using FMPlayerDb;
using IxreVia.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.App;
using Program.Tests.Application;
using Program.Tests.Contracts;
using UIKit;

namespace Program.Tests.Start;

[Collection("Account server")]
public sealed class SimilarPlayersPageTests(StartedApp app)
{
    [Fact]
    public async Task Similar_players_ranks_the_careers_other_players_by_likeness_to_the_striker_and_to_another_player()
    {
        await StartedApp.ImportCareerAsync();
        var services = UIApplication.MauiApp!.Services;
        var imported = services.GetRequiredService<PlayerDatabaseService>();
        // The striker's unique id, which is also the row each added player starts from.
        var ann = (long)TestSave.Players[0].Uid;
        // The test career lists its striker alone: a copy of it gets two more of her, one a point of
        // pace off her and one far off her on four attributes, so the page has players to rank.
        var path = Path.Combine(TestFolders.Scratch(), "Career.duckdb");
        File.Copy(imported.DatabasePath, path);
        using (var connection = DuckBuild.Open(path))
        {
            Add(connection, 1, "Near Twin", row => row.Pace += 1);
            Add(connection, 2, "Far Cousin", row => (row.Pace, row.Tackling, row.Decisions, row.Stamina) = (1, 20, 1, 20));
            // Rebuilt after the inserts so the filter tables include the two new rows.
            DuckSchema.RebuildFilterTables(connection);
        }
        // Released after the building connection is closed and before AppCareer opens the same
        // file.
        DuckCareer.Release(path);
        using var database = AppCareer.Open(path);
        var similar = ActivatorUtilities.CreateInstance<SimilarPlayersViewModel>(services, database);

        // The target is not in its own ranking, so only the other two players are listed.
        Assert.Equal(["Near Twin", "Far Cousin"], await RankedAsync(ann));
        Assert.Equal(["Ann Striker", "Far Cousin"], await RankedAsync(1));

        async Task<IEnumerable<string>> RankedAsync(long target)
        {
            // SetTarget and SearchAsync run together on the main thread; the result is read from
            // the view model's Page.
            await app.OnMain(async () => { similar.SetTarget(target); await similar.SearchAsync(); });
            Assert.Null(similar.Error);
            return similar.Page!.Players.Select(p => p.Row.Name);
        }

        void Add(DbConnection connection, long id, string name, Action<PlayerRow> change)
        {
            // Each added row starts from the striker's row, then takes a new id and name before
            // the change is applied.
            var row = imported.FindById(ann)!;
            (row.UniqueId, row.Name) = (id, name);
            change(row);
            // Inserted as a player in a loaded league, with the ability column taken from the row.
            ApplicationRows.Insert(connection, row, ("IsInLoadedLeague", 1), ("MeAbility", row.MeAbility));
        }
    }
}
