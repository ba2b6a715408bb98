using IxreVia.ViewModels.Hosting;

namespace FMDbApp.Services;

/// <summary>
/// The in-process <see cref="ICareerContext"/>: wraps the local <see cref="PlayerDatabaseService"/>
/// and shares its <see cref="PlayerDatabaseService.Generation"/> as the career generation -- the
/// handle is rebuilt from it on every read.
/// </summary>
public sealed class LocalCareerContext(PlayerDatabaseService database) : ICareerContext
{
    public CareerHandle Current => Handle();

    /// <summary>
    /// Local changes are not surfaced as an event; callers re-read Current.
    /// </summary>
    public event Action? Changed
    {
        // Subscriptions are discarded, so handlers never run.
        add { }
        remove { }
    }

    public async Task<CareerHandle> EnsureLoadedAsync()
    {
        // EnsureOpen runs on the thread pool so the caller's thread is not blocked while the
        // database opens.
        if (!database.IsAvailable)
            await Task.Run(database.EnsureOpen);
        return Handle();
    }

    private CareerHandle Handle()
    {
        var isOpen = database.IsAvailable;
        // The save career id wins, then the file path, else the id is empty. For example, career
        // id 42 gives "career:42".
        var id = database.SaveCareerId != 0 ? $"career:{database.SaveCareerId}"
               : database.DatabasePath.Length > 0 ? $"file:{database.DatabasePath}"
               : "";
        // An empty id with a closed database yields a handle with no label and no date. The status
        // line is only passed when the database is closed.
        return id.Length > 0 || isOpen
            ? new CareerHandle(id, database.Generation, database.SaveLabel, isOpen,
                isOpen ? null : database.StatusLine, database.SaveGameDate)
            : new CareerHandle("", database.Generation, "", false, database.StatusLine, null);
    }
}
