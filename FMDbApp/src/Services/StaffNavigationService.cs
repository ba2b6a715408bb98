namespace FMDbApp.Services;

/// <summary>
/// Opens one of the staff screens. The flyout lives on the desktop window and the
/// squad screens inside the pocket window, so a caller asks for a screen by name
/// rather than knowing which window the route is registered in. Every route lands
/// on a Shell, and Shell.Current is whichever one is showing - on a phone that is
/// the pocket window for as long as pocket mode is on, so a squad screen reached
/// from the pocket picker goes to the pocket window's own back button with no
/// further work here.
/// </summary>
public sealed class StaffNavigationService
{
    /// <summary>Staff search, the default staff screen.</summary>
    public Task ShowSearchAsync() => GoToAsync("StaffSearch");

    /// <summary>The squad planner.</summary>
    public Task ShowPlannerAsync() => GoToAsync("StaffPlanner");

    /// <summary>
    /// Routing has to happen on the UI thread, so callers may use these methods from any thread.
    /// The returned task ends once the navigation has finished.
    /// </summary>
    private static Task GoToAsync(string route) => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        // Before any Shell is showing there is nowhere to go, so the request is dropped without an
        // error.
        if (Shell.Current is null)
        {
            return;
        }
        await Shell.Current.GoToAsync(route);
    });
}
