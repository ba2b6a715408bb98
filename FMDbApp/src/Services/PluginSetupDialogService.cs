using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;
using FMDbApp.ViewModels;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services;

/// <summary>
/// Opens the setup dialog (the game folders, the in-game loader, non-cheat mode and the account) over whatever page
/// is showing; with no page nothing is shown.
/// </summary>
public sealed class PluginSetupDialogService(IServiceProvider services)
{
    public Task ShowAsync()
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Shell.Current?.CurrentPage
                ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null)
                return;
            // A fresh view model each time, so the dialog opens on the current state.
            var viewModel = ActivatorUtilities.CreateInstance<PluginSetupViewModel>(services);
            await page.ShowPopupAsync(new PluginSetupPopup(viewModel));
        });
    }
}
