using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;
using FMDbApp.ViewModels;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services;

/// <summary>
/// Opens the game and in-game faces settings over whatever page is showing: the gear on the pages'
/// heads and the plugin setup button. With no page open nothing is shown.
/// </summary>
public sealed class PluginSetupDialogService(IServiceProvider services)
{
    /// <summary>Completes when the dialog is closed.</summary>
    public Task ShowAsync()
    {
        // Pages and popups are UI objects, so the lookup and the popup run on the main thread.
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Shell.Current?.CurrentPage
                       ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null)
            {
                return;
            }

            // A fresh view model per opening, so the dialog reads the settings as they are now.
            var viewModel = services.GetService<PluginSetupViewModel>()
                            ?? ActivatorUtilities.CreateInstance<PluginSetupViewModel>(services,
                                ActivatorUtilities.GetServiceOrCreateInstance<AccountViewModel>(services));
            await page.ShowPopupAsync(new PluginSetupPopup(viewModel));
        });
    }
}
