// Stand-in for the Mac Catalyst host's Microsoft.Maui.MauiUISceneDelegate: the scene (window)
// delegate, which asks the Application for its window when the scene connects and shows its pages.
using MacCatalystHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui;

public class MauiUISceneDelegate
{
	/// <summary>
	/// What the platform's scene connection does: creates the app's window with a services scope of
	/// its own (where MAUI finds the host's alerts), connects it, shows its page, and activates it.
	/// </summary>
	internal IWindow OpenWindow(IApplication application, IServiceProvider services)
	{
		var context = new MauiContext(new HostDialogServices(services.CreateScope().ServiceProvider));
		var window = (Window)application.CreateWindow(new ActivationState(context));
		window.Handler = new HostHandler(context);
		// What is added under a shown element (a view added at run time, a modal page) is shown too.
		window.DescendantAdded += (_, e) =>
		{
			if (e.Element is VisualElement { Handler: null } && e.Element.Parent?.Handler is not null)
				HostViews.Show(e.Element, context);
		};
		if (window.Page is { } page)
			HostViews.Show(page, context);
		if (window.Page is Shell shell)
		{
			// What the platform's shell renderer does when it shows a content: create its page.
			ShowCurrentContent(shell, context);
			shell.Navigated += (_, _) => ShowCurrentContent(shell, context);
		}
		((IWindow)window).Created();
		((IWindow)window).Activated();
		return window;
	}

	static void ShowCurrentContent(Shell shell, IMauiContext context)
	{
		if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
			content.GetOrCreateContent();
		if (shell.CurrentPage is { } page)
			HostViews.Show(page, context);
	}
}
