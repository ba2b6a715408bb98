/*
 * One cancellable async operation: three paths, a club id and string progress go in; a string
 * comes out.
 */
namespace FMDbApp.Services;

public interface ISavePagePreparer
{
    Task<string> PrepareAsync(string databasePath, string savePath, string gameDatabaseFolder, uint managedClubId, IProgress<string> progress, CancellationToken cancellationToken);
}
