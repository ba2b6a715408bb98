using IxreVia.Contracts;

namespace IxreVia.Contracts.Import;

/// <summary>
/// A database the Import panel has built for the player -- by converting a save
/// they chose, by splitting one in two, or by accepting an existing one.
/// </summary>
/// <param name="Path">The .fmf file under [Data path]/Import/Databases.</param>
/// <param name="Modified">Last-write time in UTC.</param>
/// <param name="Bytes">File size.</param>
/// <param name="Version">The game version stamped in it.</param>
/// <param name="SaveName">Who and where, when the converter said. May be empty.</param>
/// <param name="SavePath">The save that produced it, when there was one.</param>
/// <param name="SaveGameDate">The save's game date, when the read reached it.</param>
/// <param name="PlayerCount">How many players the save holds, when the read reached it.</param>
/// <remarks>
/// <para>
/// It is a record for the same reason <see cref="ExternalGame"/> is one: nothing
/// here changes after the panel has read it, and two lists showing the same
/// database should be able to agree that they do.
/// </para>
/// </remarks>
public sealed record BuiltDatabase(
    string Path,
    System.DateTime Modified,
    long Bytes,
    string Version,
    string SaveName,
    string SavePath,
    System.DateOnly? SaveGameDate,
    int? PlayerCount)
{
    /// <summary>
    /// CareerId is set by initializer rather than the constructor, yet it still counts in record
    /// equality.
    /// </summary>
    public uint? CareerId { get; init; }

    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// True when the file's name ends in _insave, which marks a save's in-save copy.
    /// </summary>
    public bool InSaveOnly => System.IO.Path.GetFileNameWithoutExtension(Path)
                                  .EndsWith("_insave", System.StringComparison.Ordinal);

    /// <summary>
    /// The name the game gives it where it shows one -- the save name when there
    /// is one, or the file's own.
    /// </summary>
    public override string ToString()
    {
        // Falls back to the file name when no save name was given. With no version and no date,
        // the result is only that name, for example "career.fmf".
        var who = SaveName.Length > 0 ? SaveName : FileName;
        // The separator is added only together with a value, so a missing part leaves no dangling
        // dot.
        var version = Version.Length > 0 ? "  ·  " + Version : "";
        // The month name follows the current culture's format.
        var date = SaveGameDate is { } d ? $"  ·  {d:d MMM yyyy}" : "";
        return who + version + date;
    }
}
