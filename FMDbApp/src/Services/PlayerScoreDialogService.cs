using CommunityToolkit.Maui.Extensions;
using FMDbApp.Models;
using FMDbApp.Popups;
using FMScoring;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services;

/// <summary>
/// The player page's score dialogs: the ring picker, the match-engine breakdown and the squad-fit breakdown, each
/// shown over whatever page is showing.
/// </summary>
public sealed class PlayerScoreDialogService
{
    /// <summary>Shows one ring per score; the picked score's id, or null when closed without a pick.</summary>
    public Task<string?> PickAsync(string title, string subtitle, string emptyText, IReadOnlyList<RatingScore> scores)
        => PickAsync(title, subtitle, emptyText, scores.Select(s => new ScorePickerCell(s, null)).ToList());

    /// <summary>Shows the cells, pairs side by side; the picked ring's id, or null when closed without a pick.</summary>
    public Task<string?> PickAsync(string title, string subtitle, string emptyText, IReadOnlyList<ScorePickerCell> scores)
        => OnPage<string?>(async page =>
        {
            var popup = new ScorePickerPopup(title, subtitle, emptyText, scores);
            // Not awaited: the popup's Result completes on a pick or a close.
            _ = page.ShowPopupAsync(popup);
            return await popup.Result;
        });

    public Task ShowMatchEngineBreakdownAsync(MatchEngineBreakdown breakdown)
        => OnPage<bool>(async page => { await page.ShowPopupAsync(new MatchEngineBreakdownPopup(breakdown)); return true; });

    public Task ShowSquadFitBreakdownAsync(string playerName, SquadFitBreakdownText text)
        => OnPage<bool>(async page => { await page.ShowPopupAsync(new SquadFitBreakdownPopup(playerName, text)); return true; });

    /// <summary>Runs on the main thread over the current Shell page, or the first window's; default with no page.</summary>
    private static Task<T?> OnPage<T>(Func<Page, Task<T>> show)
        => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = Shell.Current?.CurrentPage
                ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            return page is null ? default : await show(page);
        });
}
