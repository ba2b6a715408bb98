namespace FMDbApp.Popups;

using CommunityToolkit.Maui.Views;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using Microsoft.Maui.Controls.Shapes;

// Lets the user pick a player for a squad slot. Whichever way the popup closes, the host sees exactly one result
// through Result: an assigned player, or Cancel.
public partial class SquadPlayerPickerPopup : Popup {
	// Completed from Closed, so the host observes a result in every exit route: a pick assigns and closes, the Close
	// button or a tap outside the panel closes. The pending result starts as Cancel.
	private readonly TaskCompletionSource<SquadPlayerPickerResult> _result = new TaskCompletionSource<SquadPlayerPickerResult>();

	private SquadPlayerPickerResult _pending = new SquadPlayerPickerResult(SquadPlayerPickerAction.Cancel, null);

	private readonly SquadPlayerPickerContext _context;

	public SquadPlayerPickerPopup(SquadAssignmentRequest request, Func<Task<bool>> ensureProjection = null) {
		InitializeComponent();
		// The same context instance is kept so the sort handlers act on the object the view is
		// bound to.
		BindingContext = _context = new SquadPlayerPickerContext(request, ensureProjection);

		// Hands over whatever is pending when the popup closes: Cancel unless a player was picked.
		Closed += (_, _) => _result.TrySetResult(_pending);
	}

	private void OnSortByPositionScoreTapped(object sender, TappedEventArgs e) => _context.SortBy(SquadPlayerPickerSort.PositionScore);

	private void OnSortByRoleScoreTapped(object sender, TappedEventArgs e) => _context.SortBy(SquadPlayerPickerSort.RoleScore);

	private void OnSortByEffectiveCaTapped(object sender, TappedEventArgs e) => _context.SortBy(SquadPlayerPickerSort.EffectiveCa);

	private void OnSortByPeakEffectiveCaTapped(object sender, TappedEventArgs e) => _context.SortBy(SquadPlayerPickerSort.PeakEffectiveCa);

	// Completes on assign, cancel or a tap outside the panel.
	public Task<SquadPlayerPickerResult> Result => _result.Task;

	private async Task CompleteAsync(SquadPlayerPickerAction action, SquadPlannerPlayer player) {
		// Set before closing because the Closed handler hands over whatever is pending when it
		// fires; assigning after CloseAsync would report Cancel for a real pick.
		_pending = new SquadPlayerPickerResult(action, player);
		try {
			await CloseAsync();
		} finally {
			// Belt and braces against a close that fails before Closed fires; a second TrySetResult is a no-op.
			_result.TrySetResult(_pending);
		}
	}

	private async void OnCloseClicked(object sender, EventArgs e) => await CompleteAsync(SquadPlayerPickerAction.Cancel, null);

	private void OnRowPointerEntered(object sender, PointerEventArgs e) {
		if (sender is Border border)
		{
			border.BackgroundColor = ThemeColors.RowHover;
		}
	}

	private void OnRowPointerExited(object sender, PointerEventArgs e) {
		if (sender is Border border)
		{
			// Transparent is the row's resting background in the template, so leaving a row
			// restores its original look.
			border.BackgroundColor = Colors.Transparent;
		}
	}

	private async void OnPlayerTapped(object sender, TappedEventArgs e) {
		if (sender is Border border && border.BindingContext is SquadPlayerPickerRow row)
		{
			await CompleteAsync(SquadPlayerPickerAction.Assign, row.Player);
		} else
		{
			// A tapped row that carries no SquadPlayerPickerRow still closes the popup, reporting
			// Cancel rather than leaving it open.
			await CompleteAsync(SquadPlayerPickerAction.Cancel, null);
		}
	}
}
