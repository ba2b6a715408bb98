// Stand-in for the web view's renderer (WebViewRenderer in Microsoft.AspNetCore.Components.WebView)
// and its dispatcher (MauiDispatcher in Microsoft.AspNetCore.Components.WebView.Maui). As in the real
// web view, components run, await and re-render on the app's main thread (MAUI's dispatcher); each
// render batch is kept as HTML by the served package's StaticHtmlRenderer instead of being sent to a
// page's script, and an unhandled component error is printed where the real web view shows its
// error bar.
using Microsoft.AspNetCore.Components.HtmlRendering.Infrastructure;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Dispatching;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

sealed class WebViewRenderer(IServiceProvider services, IDispatcher dispatcher, Action rendered, string page)
	: StaticHtmlRenderer(services, services.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance)
{
	public override Dispatcher Dispatcher { get; } = new MauiDispatcher(dispatcher);

	protected override RendererInfo RendererInfo { get; } = new("WebView", isInteractive: true);

	protected override void HandleException(Exception exception) => Report(exception);

	protected override Task UpdateDisplayAsync(in RenderBatch renderBatch)
	{
		rendered();
		return Task.CompletedTask;
	}

	public void Report(Exception exception) => Console.Error.WriteLine($"{page}: an unhandled error has occurred: {exception}");

	sealed class MauiDispatcher(IDispatcher dispatcher) : Dispatcher
	{
		public override bool CheckAccess() => !dispatcher.IsDispatchRequired;

		public override Task InvokeAsync(Action workItem) => InvokeAsync<bool>(() => { workItem(); return true; });

		public override Task InvokeAsync(Func<Task> workItem) => InvokeAsync<bool>(async () => { await workItem(); return true; });

		public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) => InvokeAsync(() => Task.FromResult(workItem()));

		public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem)
			=> CheckAccess() ? Run(workItem) : dispatcher.DispatchAsync(workItem);

		static async Task<TResult> Run<TResult>(Func<Task<TResult>> workItem) => await workItem();
	}
}
