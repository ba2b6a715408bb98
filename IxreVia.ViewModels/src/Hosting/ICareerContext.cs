namespace IxreVia.ViewModels.Hosting;

/// <summary>
/// The career the pages work on, as the host app knows it. Implemented by the app
/// (in-process: over the local player database).
/// </summary>
public interface ICareerContext
{
    /// <summary>The career as it stands now, without loading anything.</summary>
    CareerHandle Current { get; }

    /// <summary>Raised when the career changes; callers re-read <see cref="Current"/>.</summary>
    event Action? Changed;

    /// <summary>Opens the career if it is not open yet and hands back its handle.</summary>
    Task<CareerHandle> EnsureLoadedAsync();
}
