using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace FMDbApp.Services;

/// <summary>
/// Shows the queued save changes in a popup, one popup on screen at a time.
/// </summary>
public sealed class PendingChangesDialogService(
    PendingSaveChanges pending,
    SaveChangeWriter writer,
    PlayerDatabaseService database)
{
    /// <summary>
    /// This runs on the main thread, so _open is read and set on one thread. A call made while a
    /// popup is open returns at once.
    /// </summary>
    public Task ShowAsync() => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        if (_open) return;
        var page = Shell.Current?.CurrentPage
            ?? Application.Current?.Windows.FirstOrDefault()?.Page;
        // With neither a Shell page nor a window page, nothing is shown.
        if (page is null) return;
        _open = true;
        try
        {
            await page.ShowPopupAsync(new PendingChangesPopup(pending, writer, database));
        }
        finally { _open = false; }
    });

    private bool _open;
}
