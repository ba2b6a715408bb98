/*
 * Builds each window by resolving the shell from the activation context's services, or the
 * handler's MAUI context when there is none. It starts the update service and refreshes
 * entitlements whenever the window is activated.
 */
using FMDbApp.Services;
using FMDbApp.Services.Pass;

namespace FMDbApp;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var shell = (activationState?.Context.Services ?? Handler.MauiContext!.Services)
            .GetRequiredService<AppShell>();
        (activationState?.Context.Services ?? Handler.MauiContext!.Services)
            .GetRequiredService<AppUpdateService>().Start();

        var window = new Window(shell);

        // Refresh entitlement when brought to front.
        var entitlements = (activationState?.Context.Services
            ?? Handler.MauiContext!.Services).GetRequiredService<EntitlementService>();
        // The refresh task is discarded so the handler does not wait, and 30 seconds is passed as
        // the staleness threshold.
        window.Activated += (_, _) => _ = entitlements.RefreshIfStaleAsync(TimeSpan.FromSeconds(30));

        return window;
    }
}
