namespace IxreVia.Contracts;

/// <summary>
/// What this release carries. A feature switched off keeps its code, and every surface that reads the
/// switch leaves the feature out.
/// </summary>
public static class ReleaseFeatures
{
    /// <summary>The work-permit estimate: not released, so the permit columns stay empty and hidden.</summary>
    public static bool WorkPermits { get; } = false;

    /// <summary>The legends (FM Titans) pages.</summary>
    public static bool Titans { get; } = true;

    /// <summary>The manager editor page.</summary>
    public static bool ManagerEditor { get; } = true;
}
