namespace FMDbApp.Services;

/// <summary>Thin Shell navigation adapter for opening a player's page.</summary>
public sealed class PlayerNavigationService
{
    /// <summary>
    /// Shell navigation is marshalled to the main thread here.
    /// </summary>
    public Task ShowPlayerAsync(long uniqueId) => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        // With no Shell, the task completes without navigating.
        if (Shell.Current is null) return;
        await Shell.Current.GoToAsync("PlayerInformation",
            new ShellNavigationQueryParameters { ["playerId"] = uniqueId.ToString() });
    });
}
