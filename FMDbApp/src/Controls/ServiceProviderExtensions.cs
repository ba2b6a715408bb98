namespace FMDbApp.Controls;

/// <summary>The app's <see cref="IServiceProvider"/>, reachable from any view
/// regardless of what its page's binding context happens to be.</summary>
public static class ServiceProviderExtensions
{
    public static IServiceProvider GetServiceProvider(this ContentView view)
    {
        // Resolved from the running application rather than from the view itself.
        return Microsoft.Maui.Controls.Application.Current.Handler.MauiContext.Services;
    }
}
