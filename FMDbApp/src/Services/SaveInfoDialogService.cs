using CommunityToolkit.Maui.Extensions;
using IxreVia.Contracts.Import;
using FMDbApp.Popups;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services;

/// <summary>
/// Shows the save-status dialog — what loaded, whether an import is ready, and the ways to move that
/// forward — over whatever page is showing.
/// </summary>
/// <remarks>
/// Runs on the main thread, finds the page the user is on when asked, and after a save is picked up
/// moves to the front page.
/// </remarks>
public sealed class SaveInfoDialogService
{
    private readonly PlayerDatabaseService _database;
    private readonly ImportDialogService _importDialog;
    private readonly SaveWatchService _saves;

    public SaveInfoDialogService(PlayerDatabaseService database, ImportDialogService importDialog, SaveWatchService saves)
    {
        _database = database;
        _importDialog = importDialog;
        _saves = saves;
    }

    /// <summary>A save was imported while the dialog was open, so the badge and the page behind it can refresh.</summary>
    public event Action? SaveChanged;

    /// <summary>
    /// Shows the dialog over whatever page is open and leaves the user on Home when they pick up a save.
    /// </summary>
    /// <remarks>
    /// The dialog is put up on whatever page the user is on, read when they ask for it rather than captured
    /// up front, so the page it is shown over still exists.
    ///
    /// Returns true when a save was picked up.
    /// </remarks>
    public Task<bool> ShowAsync()
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Shell.Current?.CurrentPage
                       ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null)
            {
                return false;
            }

            var popup = new SaveInfoPopup(_database, _saves);
            // Not awaited; popup.Result is what waits for the user's choice.
            page.ShowPopupAsync(popup);
            // False means the user closed the dialog without moving on to an import.
            if (!await popup.Result)
            {
                return false;
            }

            // Null means no import happened, so SaveChanged is not raised and the page stays put.
            var outcome = await _importDialog.ShowAsync();
            if (outcome is null)
            {
                return false;
            }

            SaveChanged?.Invoke();

            // A pickup goes to the front page, unless the user is already there.
            var shell = Shell.Current;
            // "//Home" trims to "Home"; any other location, including a route below Home,
            // navigates.
            if (shell is not null && shell.CurrentState.Location.OriginalString.TrimStart('/') is not "Home")
            {
                await shell.GoToAsync("//Home");
            }

            return true;
        });
    }
}
