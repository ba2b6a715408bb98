using System.IO.Compression;
using System.Security.Cryptography;
using FMDbApp.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Program.Tests.Contracts;
using Velopack;
using Velopack.Locators;

namespace Program.Tests.App;

/// <summary>
/// The app update check against a local feed folder, with the app laid out as the start lays it out
/// (IxreVia.app/Contents/MacOS holding the app, Velopack's sq.version and the updater). Velopack's
/// locator is process-wide: the test sits in the account-server collection, whose other tests (the
/// build refused as too old) would start update checks of their own.
/// </summary>
[Collection("Account server")]
public sealed class AppUpdateTests
{
    private const string Release = "IxreVia-1.1.0-osx-full.nupkg";

    [Fact]
    public async Task A_newer_full_release_in_the_feed_is_downloaded_after_the_first_check_and_handed_to_the_updater()
    {
        var root = TestFolders.Scratch();
        var app = Directory.CreateDirectory(Path.Combine(root, "IxreVia.app", "Contents", "MacOS")).FullName;
        File.WriteAllText(Path.Combine(app, "sq.version"), Manifest("1.0.0"));
        File.WriteAllText(Path.Combine(app, "UpdateMac"), "");
        var feed = Directory.CreateDirectory(Path.Combine(root, "updates")).FullName;
        using (var zip = ZipFile.Open(Path.Combine(feed, Release), ZipArchiveMode.Create))
        using (var manifest = new StreamWriter(zip.CreateEntry("IxreVia.nuspec").Open()))
            manifest.Write(Manifest("1.1.0"));
        var package = File.ReadAllBytes(Path.Combine(feed, Release));
        File.WriteAllText(Path.Combine(feed, "releases.osx.json"), $$"""
            {"Assets": [{"PackageId": "IxreVia", "Version": "1.1.0", "Type": "Full", "FileName": "{{Release}}",
              "SHA1": "{{Convert.ToHexStringLower(SHA1.HashData(package))}}", "Size": {{package.Length}}}]}
            """);

        // Velopack pinned to macOS as Program.RunVelopack pins it, the process running from the bundle.
        typeof(VelopackRuntimeInfo).GetProperty(nameof(VelopackRuntimeInfo.SystemOs))!.SetValue(null, RuntimeOs.OSX);
        var process = new BundleProcess(Path.Combine(app, "FMDbApp"));
        var packages = Path.Combine(root, "packages");
        var configured = Environment.GetEnvironmentVariable(AppUpdateService.FeedVariable);
        VelopackApp.Build().SetArgs([]).SetLocator(new BundleLocator(process, packages)).Run();
        Environment.SetEnvironmentVariable(AppUpdateService.FeedVariable, feed);
        try
        {
            var updates = new AppUpdateService(NullLogger<AppUpdateService>.Instance);
            var ready = new TaskCompletionSource();
            updates.UpdateReady += () => ready.TrySetResult();
            Assert.Equal("1.0.0", updates.InstalledVersion);

            updates.Start();
            await ready.Task.WaitAsync(TimeSpan.FromMinutes(1));

            Assert.Equal("1.1.0", updates.ReadyVersion);
            Assert.True(File.Exists(Path.Combine(packages, Release)));
            updates.RestartToUpdate();
            Assert.Equal(Path.Combine(app, "UpdateMac"), process.Started?.Exe);
            Assert.Equal(["apply", "--package", Path.Combine(packages, Release)], process.Started!.Value.Args.Take(3));
            Assert.Equal(0, process.ExitCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppUpdateService.FeedVariable, configured);
            // The later tests see an app that is not installed again (a process outside any bundle).
            VelopackApp.Build().SetArgs([]).SetLocator(new BundleLocator(new BundleProcess(Path.Combine(root, "FMDbApp")), packages)).Run();
        }
    }

    /// <summary>A release's nuspec manifest, as sq.version and the package hold it.</summary>
    private static string Manifest(string version) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
          <metadata><id>IxreVia</id><version>{version}</version><channel>osx</channel></metadata>
        </package>
        """;

    /// <summary>Velopack's macOS locator with its packages in the test's folder rather than the user's caches.</summary>
    private sealed class BundleLocator(IProcessImpl process, string packages) : OsxVelopackLocator(process, null)
    {
        public override string? PackagesDir => Directory.CreateDirectory(packages).FullName;
    }

    /// <summary>The running process as seen from the bundle; it records the updater it is asked to start and its exit.</summary>
    private sealed class BundleProcess(string path) : IProcessImpl
    {
        public (string Exe, string[] Args)? Started { get; private set; }
        public int? ExitCode { get; private set; }

        public string GetCurrentProcessPath() => path;
        public uint GetCurrentProcessId() => (uint)Environment.ProcessId;
        public void StartProcess(string exePath, IEnumerable<string> args, string workDir, bool showWindow) => Started = (exePath, args.ToArray());
        public void Exit(int exitCode) => ExitCode = exitCode;
    }
}
