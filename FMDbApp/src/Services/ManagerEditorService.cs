using FMDatabase.Save;
using FMPlayerDb;
using FMPlayerDb.Pages;

namespace FMDbApp.Services;

/// <summary>
/// What the manager editor loads: the manager's profile off the save, whether
/// it can be written back, the problem if not, and which game it came from.
/// </summary>
public sealed record ManagerEditorLoad(SaveManagerProfile? Profile, bool CanWrite, string Problem,
    IxreVia.Contracts.Staff.StaffGame Game = IxreVia.Contracts.Staff.StaffGame.Fm26);

public sealed class ManagerEditorService(PlayerDatabaseService database, PendingSaveChanges pending)
{
    /// <summary>
    /// The work folder that WriteOver is given, under the tools root.
    /// </summary>
    private static readonly string WorkFolder
        = Path.Combine(FMPlugin.Contracts.FmToolsFolders.RootFolder, "savecache");

    /// <summary>
    /// The profile off the page document stored when the save was imported.
    /// </summary>
    public Task<ManagerEditorLoad> LoadAsync() => Task.Run(Load);

    public void Queue(ManagerProfileDraft draft) => pending.SetManager(draft);
    public ManagerProfileDraft? Queued => pending.Manager;

    /// <summary>
    /// Writes a profile draft back into the save at the given path.
    /// </summary>
    internal ManagerProfileWritten WriteOver(ManagerProfileDraft draft, string savePath)
        => ManagerProfiles.WriteOver(draft, savePath, WorkFolder);

    /// <summary>
    /// LoadAsync runs this on a pool thread, keeping the database read off the caller's thread.
    /// </summary>
    private ManagerEditorLoad Load()
    {
        var document = SavePageDocuments.ReadFiled<ManagerPageDocument>(database.DatabasePath, "manager/v1")?.Document;
        // Null means no "manager/v1" document has been filed for this database.
        if (document is null)
            return new(null, false, "Your manager has not been read from this career's save yet. He appears once the save has been imported.");
        // The profile is writable only when it exists and the document allows writing. Edition 27
        // maps to Fm27; every other edition maps to Fm26.
        return new(document.Profile, document.Profile is not null && document.CanWrite, document.Problem,
            document.Edition == 27 ? IxreVia.Contracts.Staff.StaffGame.Fm27 : IxreVia.Contracts.Staff.StaffGame.Fm26);
    }
}
