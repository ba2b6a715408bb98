namespace IxreVia.Contracts.Import;

/// <summary>
/// One importable construction file: the game version, the save it was built from, whether it
/// holds only the staff the save is using, and its path.
/// </summary>
public sealed record DatabaseSlot(string Version, string SaveName, bool InSaveOnly, string Path)
{
    /// <summary>
    /// This is checked on every read, so it tracks the disk rather than construction time.
    /// </summary>
    public bool Exists => File.Exists(Path);

    /// <summary>The marker path of a build in progress.</summary>
    public string BuildingPath => Path + ".building";
}
