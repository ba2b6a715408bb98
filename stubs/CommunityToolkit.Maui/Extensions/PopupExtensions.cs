// Stand-in for CommunityToolkit.Maui: the ShowPopupAsync extension on Page.
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Extensions;

public static class PopupExtensions
{
	/// <summary>
	/// Shows <paramref name="view"/> (a Popup, or any view wrapped in one) as a modal page over
	/// <paramref name="page"/>; the task completes when the popup closes.
	/// </summary>
	public static Task ShowPopupAsync(this Page page, View view)
		=> (view as Popup ?? new Popup { Content = view }).ShowAsync(page);
}
