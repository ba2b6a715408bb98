// Stand-in for what the web view hands its components (Microsoft.AspNetCore.Components.WebView's
// WebViewJSRuntime and WebViewNavigationManager). No page script runs here, so every JS call
// completes with the default value; only Virtualize's start is answered as the web view's script
// answers it, with a viewport, so virtualized lists (Radzen's grids) ask for their rows, and a
// module's `import` with a reference to the module, whose own calls complete with the default value.
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

sealed class WebViewJSRuntime : IJSRuntime
{
	/// <summary>The height, in pixels, of the viewport a list is shown in.</summary>
	const float ViewportHeight = 900;

	public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
		=> InvokeAsync<TValue>(identifier, CancellationToken.None, args);

	public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
	{
		// The script observes the list's spacers and, once the one after the rows is in view, calls
		// back with its size, the rows' span and the viewport's height.
		if (identifier == "Blazor._internal.Virtualize.init" && args?[0] is { } list)
			MainThread.BeginInvokeOnMainThread(() =>
			{
				try
				{
					var interop = list.GetType().GetProperty("Value")!.GetValue(list)!;
					interop.GetType().GetMethod("OnSpacerAfterVisible")!.Invoke(interop, [0f, 0f, ViewportHeight]);
				}
				catch (Exception e) { Console.Error.WriteLine($"Virtualize: {e.GetBaseException()}"); }
			});
		else if (identifier == "import" && new WebViewJSModule() is TValue module)
			return ValueTask.FromResult(module);
		return ValueTask.FromResult<TValue>(default!);
	}
}

/// <summary>A script module a component imported.</summary>
sealed class WebViewJSModule : IJSObjectReference
{
	public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult<TValue>(default!);

	public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
		=> ValueTask.FromResult<TValue>(default!);

	public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>The components' address: the web view's base address, moved by each navigation.</summary>
sealed class WebViewNavigationManager : NavigationManager
{
	public WebViewNavigationManager() => Initialize("app://0.0.0.1/", "app://0.0.0.1/");

	protected override void NavigateToCore(string uri, NavigationOptions options)
	{
		Uri = ToAbsoluteUri(uri).ToString();
		NotifyLocationChanged(isInterceptedLink: false);
	}
}
