namespace FMMiniLoader.Installer;

/// <summary>
/// No values are given, so order sets the numbers: NotInstalled is 0.
/// </summary>
public enum MiniLoaderInstallState
{
    NotInstalled,
    Installed,
    Outdated,
    Incomplete,
    ForeignProxy,

    // Other names callers give the same states.
    UpdateAvailable = Outdated,
    DamagedInstall = Incomplete,
    BlockedByForeignVersion = ForeignProxy,
}
