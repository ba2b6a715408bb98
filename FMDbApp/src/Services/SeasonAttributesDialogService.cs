using System.Linq;
using System.Threading.Tasks;
using IxreVia.Contracts;
using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;
using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services;

/// <summary>
/// Opens one player's per-season attributes as a modal popup over whatever
/// page is showing.
/// </summary>
public sealed class SeasonAttributesDialogService
{
    private readonly PlayerDatabaseService _database;
    private readonly NonCheatMode _nonCheat;

    public SeasonAttributesDialogService(PlayerDatabaseService database, NonCheatMode nonCheat)
    {
        _database = database;
        _nonCheat = nonCheat;
    }

    /// <summary>
    /// Callable from any thread; the whole body is marshalled onto the main thread.
    /// </summary>
    public Task ShowAsync(long uniqueId, string season, string? playerName)
        => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Shell's current page comes first; apps without Shell fall back to the first window's
            // page.
            Page? content = Shell.Current?.CurrentPage
                            ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            // With no page to host the popup, nothing is looked up and the task completes quietly.
            if (content is null) return;

            // The lookup runs off the UI thread; only the result lands on it.
            PlayerRow row = await Task.Run(() =>
                _database.FindSeasonAttributes(uniqueId, season));

            // A popup, not a page: the page underneath stays where it was.
            await content.ShowPopupAsync(
                new SeasonAttributesPopup(
                    SeasonAttributesViewModel.For(row, season, playerName, _nonCheat.Figures)));
        });
}
