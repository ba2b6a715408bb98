namespace FMDatabase.Save;

/// <summary>
/// Whether <see cref="SaveRepository"/> maps its file or reads it into memory, and how much.
/// </summary>
public enum SaveImageMode
{
    /// <summary>
    /// Take the memory image when the file is small enough to hold and the machine has
    /// the memory.
    /// </summary>
    Auto,

    /// <summary>An image of the whole file, throwing if the machine cannot take one.</summary>
    Memory,

    /// <summary>Never an image: every byte comes from the mapped file.</summary>
    File,
}
