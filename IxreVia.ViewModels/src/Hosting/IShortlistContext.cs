namespace IxreVia.ViewModels.Hosting;

/// <summary>The user's shortlist as the host app keeps it.</summary>
public interface IShortlistContext
{
    /// <summary>Loads the shortlist, where the host has anything to load.</summary>
    Task EnsureLoadedAsync();

    /// <summary>The unique ids of the players on the shortlist now.</summary>
    IReadOnlyCollection<long> CurrentPlayerIds { get; }
}
