// Stand-in for the Mac Catalyst host's application and window handlers: each ties its element (the
// Application, a Window) to a MauiContext (the services), as the platform's handlers do; there is no
// native application or window object behind it, and nothing is drawn.
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui;

sealed class HostHandler : ElementHandler<IElement, object>
{
	public HostHandler(IMauiContext context) : base(new PropertyMapper<IElement, HostHandler>())
		=> SetMauiContext(context);

	protected override object CreatePlatformElement() => new();
}
