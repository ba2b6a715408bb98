using CommunityToolkit.Maui.Extensions;
using FMDbApp.Popups;
using FMDbApp.ViewModels;
using FMTools.Player;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services;

/// <summary>
/// Opens the generated face history dialog for a player, given the player's name and the records
/// already loaded. The popup is shown on the current Shell page, or on the first window's page when
/// there is no Shell; with no page at all nothing is shown.
/// </summary>
public sealed class FaceHistoryDialogService(GeneratedFaceHistory history)
{
	public Task ShowAsync(string playerName, IReadOnlyList<GeneratedFaceRecord> records)
	{
		// Shell, pages and popups are UI objects, so the page lookup and the popup both run on the
		// main thread.
		return MainThread.InvokeOnMainThreadAsync(async () =>
		{
			var page = Shell.Current?.CurrentPage
				?? Application.Current?.Windows.FirstOrDefault()?.Page;
			if (page is not null)
				await page.ShowPopupAsync(new FaceHistoryPopup(new FaceHistoryViewModel(playerName, records, history)));
		});
	}
}
