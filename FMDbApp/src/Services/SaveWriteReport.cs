namespace FMDbApp.Services;

/// <summary>What one write into the save did: a line per part, and the backup kept of the save as it was.</summary>
public sealed record SaveWriteReport(string SaveName, IReadOnlyList<SaveWriteLine> Lines, string? BackupPath = null)
{
    /// <summary>True when any part failed and is still waiting.</summary>
    public bool AnyFailed => Lines.Any(l => l.Failed);
}

/// <summary>One part of a write: its name, what happened, and whether it failed.</summary>
public sealed record SaveWriteLine(string Part, string Text, bool Failed);
