// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui: BlazorWebViewHandler. The real handler
// hosts a platform web view whose manager renders the root components in a services scope of their
// own; this host draws no screen, so when connected the handler renders them to HTML in such a scope
// (of its MauiContext.Services) and, after each render, writes the host page with their current
// markup to <host data folder>/web/<page type>.html. When disconnected it disposes them.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Web.HtmlRendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebViewHandler() : ViewHandler<BlazorWebView, object>(ViewMapper)
{
	readonly List<(string? Selector, HtmlRootComponent Html)> roots = [];
	AsyncServiceScope scope;
	WebViewRenderer? renderer;
	string hostPage = "";

	protected override object CreatePlatformView() => new();

	protected override void ConnectHandler(object platformView)
	{
		base.ConnectHandler(platformView);
		scope = MauiContext!.Services.CreateAsyncScope();
		var renderer = this.renderer = new WebViewRenderer(scope.ServiceProvider,
			MauiContext.Services.GetRequiredService<IDispatcher>(), Write, PageName);
		hostPage = ReadHostPage(VirtualView.HostPage, VirtualView.RootComponents.FirstOrDefault()?.ComponentType);
		Report(renderer, renderer.Dispatcher.InvokeAsync(() =>
		{
			foreach (var root in VirtualView.RootComponents)
				try { roots.Add((root.Selector, renderer.BeginRenderingComponent(root.ComponentType!, ParameterView.Empty))); }
				catch (Exception e) { renderer.Report(e); }
			Write();
		}));
	}

	protected override void DisconnectHandler(object platformView)
	{
		var (renderer, scope) = (this.renderer, this.scope);
		this.renderer = null;
		roots.Clear();
		if (renderer is not null)
			Report(renderer, renderer.Dispatcher.InvokeAsync(async () =>
			{
				await renderer.DisposeAsync();
				await scope.DisposeAsync();
			}));
		base.DisconnectHandler(platformView);
	}

	void Write()
	{
		var html = hostPage;
		foreach (var (selector, root) in roots)
		{
			var element = selector is ['#', .. var id] ? Regex.Match(html, $"<[^>]*\\bid=\"{Regex.Escape(id)}\"[^>]*>") : Match.Empty;
			html = element.Success ? html.Insert(element.Index + element.Length, root.ToHtmlString()) : html + root.ToHtmlString();
		}
		var file = Path.Combine(Directory.CreateDirectory(Path.Combine(UIKit.UIApplication.DataFolder, "web")).FullName, PageName + ".html");
		File.WriteAllText(file, html);
	}

	string PageName
	{
		get
		{
			Element? element = VirtualView;
			while (element is not null and not Page)
				element = element.Parent;
			return (element ?? VirtualView).GetType().Name;
		}
	}

	static void Report(WebViewRenderer renderer, Task work)
		=> work.ContinueWith(t => renderer.Report(t.Exception!.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);

	/// <summary>
	/// The host page, found as the real web view finds it while the app is developed: its folder is
	/// the content root, which the build's static web assets manifest (beside the app) maps to files.
	/// </summary>
	static string ReadHostPage(string? hostPage, Type? component)
	{
		var manifest = Path.Combine(AppContext.BaseDirectory, component?.Assembly.GetName().Name + ".staticwebassets.runtime.json");
		if (hostPage is null || !File.Exists(manifest))
			return "";
		var assets = JsonNode.Parse(File.ReadAllText(manifest))!;
		return assets["Root"]?["Children"]?[Path.GetFileName(hostPage)]?["Asset"] is { } asset
			? File.ReadAllText(Path.Combine((string)assets["ContentRoots"]![(int)asset["ContentRootIndex"]!]!, (string)asset["SubPath"]!))
			: "";
	}
}
