namespace FMDbApp.Services;

using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;
using FMPlayerDb;
using Microsoft.Maui.Controls;

/// <summary>
/// Shows the import popup over the current page and returns what it built, or null when no page
/// is open to show it on.
/// </summary>
public sealed class ImportDialogService(DatabaseBuildService builder, PlayerDbImportService importer) {
    public Task<IxreVia.Contracts.Import.BuildOutcome> ShowAsync() {
        // The popup must be built and shown on the main thread.
        return MainThread.InvokeOnMainThreadAsync(async () => {
            // Falls back to the first window's page when there is no current Shell page.
            var page = Shell.Current?.CurrentPage ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null) return null;
            var popup = new ImportPopup(builder, importer);
            // Not awaited; the answer comes from the popup's own Result.
            page.ShowPopupAsync(popup);
            return await popup.Result;
        });
    }
}
