using System.Buffers.Binary;
using FMDatabase.Save;
using FMDatabaseTests;
using FMDbApp;
using FMDbApp.Services;
using FMDbApp.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using UIKit;

namespace Program.Tests.Start;

/// <summary>The Legends page of the started app, over the catalogues that ship beside it.</summary>
[Collection("Account server")]
public sealed class LegendsPageTests(StartedApp app)
{
    [Fact]
    public async Task Legends_lists_the_shipped_catalogues_players_placed_in_the_imported_career_and_apply_writes_the_ticked_one_into_the_save()
    {
        await StartedApp.ImportCareerAsync(Modest);
        var shell = (AppShell)app.Window.Page!;
        await app.OnMain(() => shell.GoToAsync("//Home/" + AppShell.LegendsRoute));
        var legends = (LegendsViewModel)shell.CurrentPage.BindingContext;
        // The page's appearing starts the load of the copy filed on import.
        await StartedApp.Until(() => !legends.IsBusy && legends.HasPreview);

        Assert.Equal(["Elias Marwood", "Rafael Quintaneira", "Jonas Brekkevold", "Mateo Arrinda", "Kwame Osei-Larbi"],
            legends.Legends.Select(row => row.Name));
        // The career's one player, at the club of the second legend, hosts him; the goalkeeper wants a goalkeeper.
        var placed = Assert.Single(legends.Legends, row => row.CanPlace);
        Assert.Equal(("Rafael Quintaneira", "Castlemere United", TestSave.Players[0].Uid, true),
            (placed.Name, placed.Where, placed.Plan.Placement!.HostUid, placed.Selected));
        Assert.All(legends.Legends.Where(row => !row.CanPlace), row => Assert.NotEmpty(row.Plan.Problems));

        var save = UIApplication.MauiApp!.Services.GetRequiredService<PlayerDatabaseService>().SavePath;
        var before = File.ReadAllBytes(save);
        await app.OnMain(() => legends.ApplyCommand.ExecuteAsync(null));

        Assert.StartsWith("Wrote 1 legends", legends.Status);
        Assert.Equal(save, legends.OutputPath);
        Assert.Equal(before, File.ReadAllBytes(SaveBackup(legends.Status)));
        var host = UIApplication.MauiApp.Services.GetRequiredService<SavePageDocumentsService>().OpenSave(save)
            .PlayerByUid(TestSave.Players[0].Uid)!.Record;
        Assert.Equal((142, 182), (host.CurrentAbility, host.PotentialAbility));
    }

    /// <summary>The backup the status names, in the backup folder.</summary>
    private static string SaveBackup(string status) =>
        Path.Combine(IxreVia.Contracts.Import.SaveBackup.Folder, status[(status.LastIndexOf(' ') + 1)..].TrimEnd('.'));

    /// <summary>
    /// Lowers the save's one listed player to a host's ability (80), so a legend can be placed over him, and gives the
    /// save a career id of its own (the test career's 424242 plus one), so the import builds a career of its own rather
    /// than opening the one another test imported.
    /// </summary>
    private static void Modest(string save)
    {
        var image = SaveContainer.Open(save);
        var sections = SaveContainer.Walk(image.Directory).Select(e => (e.Name, Payload: SaveContainer.ReadEntry(image, e.Name))).ToList();
        BinaryPrimitives.WriteUInt16LittleEndian(sections.Single(s => s.Name == "game_db").Payload.AsSpan(TestSave.RecordOffset(0) + 4), 80);
        var meta = sections.Single(s => s.Name == "meta").Payload;
        BinaryPrimitives.WriteUInt32LittleEndian(meta.AsSpan(meta.AsSpan().IndexOf(BitConverter.GetBytes(424242u))), 424243);
        TestSave.Write(save, sections);
    }
}
