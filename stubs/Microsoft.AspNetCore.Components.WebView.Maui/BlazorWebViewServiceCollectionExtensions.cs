// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui: AddMauiBlazorWebView. As the real call
// does, it registers the web view's handler with MAUI and what a web view hands its components: a JS
// runtime and a NavigationManager (WebViewServices.cs), one of each per web view's scope.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Maui.Hosting;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class BlazorWebViewServiceCollectionExtensions
{
	public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
	{
		services.ConfigureMauiHandlers(handlers => handlers.AddHandler<BlazorWebView, BlazorWebViewHandler>());
		services.AddScoped<IJSRuntime, WebViewJSRuntime>();
		return services.AddScoped<NavigationManager, WebViewNavigationManager>();
	}
}
