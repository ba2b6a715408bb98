// Stand-in for CommunityToolkit.Maui: Popup, a view that ShowPopupAsync shows over a page as a modal
// page; CloseAsync takes it down again and raises Closed.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
	public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty = BindableProperty.Create(
		nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

	INavigation? navigation;
	Page? page;
	TaskCompletionSource? closed;

	public Popup()
	{
		if (Options.PopupDefaults is { } defaults)
		{
			if (defaults.BackgroundColor is not null)
				BackgroundColor = defaults.BackgroundColor;
			Padding = defaults.Padding;
			Margin = defaults.Margin;
		}
	}

	/// <summary>Whether a tap beside the popup closes it.</summary>
	public bool CanBeDismissedByTappingOutsideOfPopup
	{
		get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
		set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
	}

	/// <summary>Raised once the popup is shown.</summary>
	public event EventHandler? Opened;

	/// <summary>Raised once the popup has been taken down.</summary>
	public event EventHandler? Closed;

	/// <summary>Takes the shown popup down; a popup that is not shown is left as it is.</summary>
	public async Task CloseAsync(CancellationToken token = default)
	{
		if (page is not { } shown || navigation is not { } nav)
			return;
		token.ThrowIfCancellationRequested();
		page = null;
		navigation = null;
		if (nav.ModalStack.Count > 0 && nav.ModalStack[^1] == shown)
			await nav.PopModalAsync(false);
		// Detached from the closed page, so the popup can be shown again.
		if (Parent is Border border)
			border.Content = null;
		else if (Parent is Layout layout)
			layout.Remove(this);
		Closed?.Invoke(this, EventArgs.Empty);
		closed?.TrySetResult();
	}

	/// <summary>Shows the popup as a modal page over <paramref name="over"/>; completes when it is closed.</summary>
	internal async Task ShowAsync(Page over)
	{
		if (page is not null)
			throw new InvalidOperationException("The popup is already shown.");
		closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		navigation = over.Navigation;
		page = CreatePage();
		await navigation.PushModalAsync(page, false);
		Opened?.Invoke(this, EventArgs.Empty);
		await closed.Task;
	}

	ContentPage CreatePage()
	{
		// A tap on the area beside the popup closes it when the popup allows that.
		var outside = new BoxView { Color = Colors.Transparent };
		var tap = new TapGestureRecognizer();
		tap.Tapped += async (_, _) =>
		{
			if (CanBeDismissedByTappingOutsideOfPopup)
				await CloseAsync();
		};
		outside.GestureRecognizers.Add(tap);

		View frame = this;
		if (Options.PopupOptionsDefaults is { } options && (options.Shape is not null || options.Shadow is not null))
		{
			frame = new Border
			{
				StrokeShape = options.Shape,
				Shadow = options.Shadow,
				HorizontalOptions = HorizontalOptions,
				VerticalOptions = VerticalOptions,
				Content = this,
			};
		}

		return new ContentPage { Content = new Grid { Children = { outside, frame } } };
	}
}
