namespace FMDatabase.Save;

/// <summary>The outcome of setting the manager's unsackable flag.</summary>
/// <remarks>
/// <paramref name="OutputPath"/> is the file that holds the result. It is the save itself when it was rewritten in place, and <paramref name="BackupPath"/> then holds the save it replaced. Otherwise it is the requested output file. When the save already said what was asked, <paramref name="BackupPath"/> is <c>null</c> and the save itself was not changed.
/// </remarks>
public sealed record UnsackableWritten(string OutputPath, bool Before, bool After, string? BackupPath = null);
