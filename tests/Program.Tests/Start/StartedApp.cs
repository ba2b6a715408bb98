using AccountServer;
using FMDatabaseTests;
using FMDbApp;
using FMDbApp.Services;
using FMPlayerDb;
using FMPlayerDbTests;
using FMPlugin.Contracts;
using IxreVia.Contracts.Import;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Program.Tests.Contracts;
using UIKit;

namespace Program.Tests.Start;

/// <summary>
/// The app started as the start script starts it, in-process: the stand-in account server on
/// loopback, the update feed, the game folders and the host's data in a scratch folder, the pocket
/// server on loopback, and the host's UIApplication.Main on a thread of its own until disposed.
/// </summary>
public sealed class StartedApp : IAsyncLifetime
{
    private WebApplication? _accounts;
    private Thread? _main;

    public Window Window { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _accounts = StandInAccountServer.Create("http://127.0.0.1:0");
        await _accounts.StartAsync();
        var data = TestFolders.Scratch();
        foreach (var (name, value) in new[]
        {
            ("IXREVIA_API", StandInAccountServer.Addresses(_accounts)[0]),
            ("IXREVIA_FACES", StandInAccountServer.Addresses(_accounts)[0]),
            ("IXREVIA_UPDATE_FEED", Directory.CreateDirectory(Path.Combine(data, "updates")).FullName),
            ("FM26TOOLS_FM_USER_FOLDER", Directory.CreateDirectory(Path.Combine(data, "game", "games")).Parent!.FullName),
            ("FM26TOOLS_FM_INSTALL", Directory.CreateDirectory(Path.Combine(data, "install")).FullName),
            ("HUDDLE_ADDRESS", "127.0.0.1"),
        })
            Environment.SetEnvironmentVariable(name, value);
        // The shared folders are resolved again from these, as a process started with them would
        // resolve them (a test of another collection may have resolved them before).
        FmToolsFolders.UseGameForThisProcess(FmToolsFolders.ActiveGame);

        UIApplication.DataFolder = Path.Combine(data, "host");
        UIApplication.StopAtEndOfInput = false;
        _main = new Thread(() => UIApplication.Main([], null, typeof(AppDelegate))) { IsBackground = true, Name = "app main" };
        _main.Start();
        Window = await UIApplication.Started.WaitAsync(TimeSpan.FromMinutes(2));
    }

    /// <summary>Imports the test career (a save, changed by <paramref name="edit"/> when given, and the game database,
    /// installed where the app looks for the game) into the app; the open career's label.</summary>
    public static async Task<string> ImportCareerAsync(Action<string>? edit = null)
    {
        var root = TestFolders.Scratch();
        var save = BuildFiles.Save(Path.Combine(root, "Career.fm"), TestSave.GameDate);
        edit?.Invoke(save);
        var services = UIApplication.MauiApp!.Services;
        await services.GetRequiredService<DatabaseBuildService>().OpenOrBuildAsync(
            new FmDatabaseVersion(BuildFiles.Version, BuildFiles.GameDatabase(Environment.GetEnvironmentVariable("FM26TOOLS_FM_INSTALL")!)),
            new SaveGameFile(save, "Career", DateTime.Now));
        return services.GetRequiredService<PlayerDatabaseService>().SaveLabel;
    }

    /// <summary>Waits until <paramref name="done"/> holds, for 20 seconds at most.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(100);
    }

    /// <summary>Runs <paramref name="work"/> on the app's main thread and waits for it.</summary>
    public Task OnMain(Func<Task> work) => MainThread.InvokeOnMainThreadAsync(work);

    public async Task DisposeAsync()
    {
        UIApplication.Stop();
        _main?.Join(TimeSpan.FromSeconds(30));
        if (UIApplication.MauiApp is { } app)
            await app.DisposeAsync();
        if (_accounts is not null)
            await _accounts.DisposeAsync();
    }
}
