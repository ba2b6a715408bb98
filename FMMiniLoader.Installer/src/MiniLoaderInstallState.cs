/*
 * Lists five install states: NotInstalled, Installed, Outdated, Incomplete and ForeignProxy.
 */
namespace FMMiniLoader.Installer;

public enum MiniLoaderInstallState
{
    NotInstalled,
    Installed,
    Outdated,
    Incomplete,
    ForeignProxy,
}
