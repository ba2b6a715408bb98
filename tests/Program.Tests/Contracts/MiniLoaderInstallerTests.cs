/*
 * Tests MiniLoaderInstaller on scratch game folders. Read reports a state from the game folder and
 * a payload folder, and Install and Remove change that state. A delegate given to the constructor
 * tells the installer whether the game is running. A proxy file the installer did not place is
 * reported as foreign and is left as it is.
 */
using FMMiniLoader.Installer;
using FMPlugin.Contracts;

namespace Program.Tests.Contracts;

public class MiniLoaderInstallerTests
{
    /// <summary>
    /// Builds a payload folder holding the proxy, payload and licence files; two calls with
    /// different proxy text produce payloads that Read tells apart as Outdated.
    /// </summary>
    private static string Payload(string proxy)
    {
        var payload = Directory.CreateDirectory(Path.Combine(TestFolders.Scratch(), FmMiniLoader.FolderName)).FullName;
        File.WriteAllText(Path.Combine(payload, FmMiniLoader.ProxyName), proxy);
        File.WriteAllText(Path.Combine(payload, FmMiniLoader.PayloadName), "payload");
        File.WriteAllText(Path.Combine(payload, FmMiniLoader.LicenseName), "licence");
        return payload;
    }

    [Fact]
    public void Installs_reads_updates_and_removes_the_loader()
    {
        var game = TestFolders.Scratch();
        var running = false;
        var installer = new MiniLoaderInstaller(() => running);
        var payload = Payload("proxy v1");
        // FindPayloadDirectory, given an empty first argument, finds the payload folder under the
        // given parent.
        Assert.Equal(payload, MiniLoaderInstaller.FindPayloadDirectory("", Path.GetDirectoryName(payload)!));

        Assert.Equal(MiniLoaderInstallState.NotInstalled, installer.Read(game, payload).State);
        installer.Install(game, payload);
        var installed = installer.Read(game, payload);
        Assert.Equal(MiniLoaderInstallState.Installed, installed.State);
        Assert.False(installed.NeedsInstall);
        Assert.True(File.Exists(Path.Combine(game, FmMiniLoader.FolderName, FmMiniLoader.LicenseName)));

        var newer = Payload("proxy v2");
        // The installed loader differs from the newer payload's proxy, so it reads as Outdated.
        Assert.Equal(MiniLoaderInstallState.Outdated, installer.Read(game, newer).State);

        // While the game is running, Read still reports, but installing is not offered and Remove
        // throws.
        running = true;
        Assert.False(installer.Read(game, newer).CanInstall);
        Assert.Throws<InvalidOperationException>(() => installer.Remove(game));
        running = false;

        installer.Remove(game);
        Assert.Equal(MiniLoaderInstallState.NotInstalled, installer.Read(game).State);
    }

    [Fact]
    public void Another_mods_version_dll_is_left_alone()
    {
        var game = TestFolders.Scratch();
        // A proxy file this installer did not write is reported as ForeignProxy, with neither
        // install nor remove offered.
        File.WriteAllText(Path.Combine(game, FmMiniLoader.ProxyName), "someone else's");
        var installer = new MiniLoaderInstaller(() => false);

        var report = installer.Read(game, Payload("proxy v1"));
        Assert.Equal(MiniLoaderInstallState.ForeignProxy, report.State);
        Assert.False(report.CanInstall);
        Assert.False(report.CanRemove);
        Assert.Throws<InvalidOperationException>(() => installer.Install(game, report.PayloadDirectory));
        // Remove on a foreign proxy does not throw and leaves its contents untouched.
        installer.Remove(game);
        Assert.Equal("someone else's", File.ReadAllText(Path.Combine(game, FmMiniLoader.ProxyName)));
    }
}
