namespace FMDbApp.Services;

/// <summary>
/// Signals when a Blazor WebView page has finished rendering, so the native
/// parent page can dismiss its loading overlay at the right moment. The page
/// calls NotifyReady once content is visible; the parent shows the overlay
/// while waiting and hides it on Ready.
/// </summary>
public abstract class BlazorPageReadyService
{
    /// <summary>
    /// True once the page has called NotifyReady. Read by the parent page so
    /// it can tell whether Ready already fired before it subscribed, and not
    /// leave the overlay open with nobody left to dismiss it.
    /// </summary>
    public bool IsReady { get; private set; }

    public event EventHandler? Ready;
    public event EventHandler? Loading;

    public void NotifyLoading()
    {
        IsReady = false;
        MainThread.BeginInvokeOnMainThread(() => Loading?.Invoke(this, EventArgs.Empty));
    }

    public void NotifyReady()
    {
        // Set before the event is queued, so a parent subscribing before the handler runs still
        // sees the page as ready.
        IsReady = true;
        MainThread.BeginInvokeOnMainThread(() => Ready?.Invoke(this, EventArgs.Empty));
    }

    public void NotifyGone()
    {
        // Clears the flag without raising Loading, so a parent attaching later waits for the next
        // NotifyReady.
        IsReady = false;
    }

    public event EventHandler? Appearing;

    public void NotifyAppearing()
    {
        // Raised at once on the caller's thread, unlike Ready and Loading, which are queued to the
        // main thread.
        Appearing?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Signals Player Search page rendering complete.</summary>
public sealed class PlayerSearchReadyService : BlazorPageReadyService { }

/// <summary>Signals Detailed Stats page rendering complete.</summary>
public sealed class DetailedStatsReadyService : BlazorPageReadyService { }

public sealed class StaffSearchReadyService : BlazorPageReadyService { }
public sealed class StaffPlannerReadyService : BlazorPageReadyService { }

/// <summary>Shared state for the Contracts page. Survives WebView navigations
/// so the subnav can swap Contracts ↔ Staff without losing the active tab.</summary>
public sealed class ContractsPageState
{
    public bool ShowStaff { get; set; }
}
