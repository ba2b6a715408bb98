// Stand-in for the Mac Catalyst host's Microsoft.Maui.MauiUISceneDelegate: the scene (window)
// delegate, which asks the Application for its window when the scene connects.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui;

public class MauiUISceneDelegate
{
	/// <summary>
	/// What the platform's scene connection does: creates the app's window with a services scope of
	/// its own, connects it, and activates it.
	/// </summary>
	internal IWindow OpenWindow(IApplication application, IServiceProvider services)
	{
		var context = new MauiContext(services.CreateScope().ServiceProvider);
		var window = application.CreateWindow(new ActivationState(context));
		window.Handler = new HostHandler(context);
		if (window.Content is Shell shell)
		{
			// What the platform's shell renderer does when it shows a content: create its page.
			ShowCurrentContent(shell);
			shell.Navigated += (_, _) => ShowCurrentContent(shell);
		}
		window.Created();
		window.Activated();
		return window;
	}

	static void ShowCurrentContent(Shell shell)
	{
		if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
			content.GetOrCreateContent();
	}
}
