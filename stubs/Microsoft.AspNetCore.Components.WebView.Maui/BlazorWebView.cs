// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui: BlazorWebView. The real control renders
// its root components into a platform web view; here it is a plain view that holds the host page and
// the root components the page declares, and its handler (BlazorWebViewHandler) renders them.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

[ContentProperty(nameof(RootComponents))]
public class BlazorWebView : View
{
	public static readonly BindableProperty HostPageProperty = BindableProperty.Create(
		nameof(HostPage), typeof(string), typeof(BlazorWebView));

	/// <summary>The HTML page (relative to the app's content) the components are rendered into.</summary>
	public string? HostPage
	{
		get => (string?)GetValue(HostPageProperty);
		set => SetValue(HostPageProperty, value);
	}

	/// <summary>The components rendered into the host page, each at its selector.</summary>
	public ObservableCollection<RootComponent> RootComponents { get; } = new();
}
