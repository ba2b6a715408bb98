using IxreVia.ViewModels.Hosting;

namespace FMDbApp.Services;

/// <summary>The shortlist operations shared by both apps.</summary>
public sealed class LocalShortlistContext(ShortlistService shortlists) : IShortlistContext
{
    /// <summary>
    /// Nothing is cached here. Ids are read from the shortlist service on each access.
    /// </summary>
    public Task EnsureLoadedAsync()
    {
        return Task.CompletedTask;
    }

    public IReadOnlyCollection<long> CurrentPlayerIds
    {
        get
        {
            try
            {
                // Each read builds a new list, widening the ids to long. An unreadable file yields
                // an empty collection instead of an error.
                return shortlists.CurrentPlayerIds().Select(id => (long)id).ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // An unreadable shortlist file should not stop the rest of the squad from showing.
                return [];
            }
        }
    }
}
