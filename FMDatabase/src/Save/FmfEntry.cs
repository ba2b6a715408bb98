namespace FMDatabase.Save;

/// <summary>
/// One importable entry from an .fmf file.
/// </summary>
/// <param name="SubFolder">Subfolder the entry lives in, or null.</param>
/// <param name="Name">File stem.</param>
/// <param name="Extension">Including the dot.</param>
/// <param name="Payload">File bytes as stored in the FMF container.</param>
public sealed record FmfEntry(string? SubFolder, string Name, string Extension, byte[] Payload)
{
    /// <summary>File path inside the .fmf container, using <c>/</c>.</summary>
    public string Path => SubFolder is null ? Name + Extension : $"{SubFolder}/{Name}{Extension}";
}
