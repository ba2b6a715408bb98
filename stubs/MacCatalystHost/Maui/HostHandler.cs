// Stand-in for the Mac Catalyst host's handlers: each ties its element (the Application, a Window, a
// page or view that is shown) to a MauiContext (the services), as the platform's handlers do, so code
// that runs when its element is attached (OnHandlerChanged) finds them; there is no native object
// behind it, and nothing is drawn.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace Microsoft.Maui;

sealed class HostHandler : ElementHandler<IElement, object>
{
	public HostHandler(IMauiContext context) : base(new PropertyMapper<IElement, HostHandler>())
		=> SetMauiContext(context);

	protected override object CreatePlatformElement() => new();
}

/// <summary>A shown view's or page's handler: it maps nothing, as there is no native view to update.</summary>
sealed class HostViewHandler : ViewHandler<IView, object>
{
	public HostViewHandler(IMauiContext context) : base(new PropertyMapper<IView, HostViewHandler>())
		=> SetMauiContext(context);

	protected override object CreatePlatformView() => new();
}

static class HostViews
{
	/// <summary>
	/// What the platform does when it shows an element: gives it and its visual descendants (pages
	/// aside: navigation shows those) a handler with <paramref name="context"/>, made by the handler
	/// the app registers for the element's type, else a host handler (MAUI's own handlers have no
	/// platform here).
	/// </summary>
	public static void Show(Element element, IMauiContext context)
	{
		if (element is not VisualElement view)
			return;
		if (view.Handler is null)
		{
			var registered = context.Handlers.GetHandlerType(view.GetType());
			if (registered is null || registered.Assembly == typeof(IView).Assembly || registered.Assembly == typeof(Element).Assembly)
				view.Handler = new HostViewHandler(context);
			else
				view.ToHandler(context);
		}
		foreach (var child in ((IVisualTreeElement)view).GetVisualChildren())
			if (child is Element and not Page)
				Show((Element)child, context);
	}
}
