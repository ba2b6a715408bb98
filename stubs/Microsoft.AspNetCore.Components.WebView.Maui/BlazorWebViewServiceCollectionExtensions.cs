// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui: AddMauiBlazorWebView. The real call
// registers the web view's renderer services; with no web view to render into, nothing is added.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class BlazorWebViewServiceCollectionExtensions
{
	public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
}
