/*
 * Opens the phone-linking popup from the setup popup's button. It resolves PocketLinks and the
 * mobile server from the app's service provider and shows the popup over the current page.
 */
using CommunityToolkit.Maui.Extensions;
using FMDbApp.Services.Pocket;
using Huddle.Server;
using Microsoft.Extensions.DependencyInjection;

namespace FMDbApp.Popups;

public partial class PluginSetupPopup
{
    public static async void ShowPocketLink()
    {
        var services = IPlatformApplication.Current!.Services;
        var popup = new PocketLinkPopup(services.GetRequiredService<PocketLinks>(), services.GetRequiredService<IMobileServer>());
        // Prefers the Shell's current page, then the first window's page; with neither, nothing is
        // shown.
        var page = Shell.Current?.CurrentPage ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is not null)
            await page.ShowPopupAsync(popup);
    }

    private void OnLinkPhoneClicked(object? sender, EventArgs e) => ShowPocketLink();
}
