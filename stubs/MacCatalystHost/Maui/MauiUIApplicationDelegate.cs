// Stand-in for the Mac Catalyst host's Microsoft.Maui.MauiUIApplicationDelegate: the app delegate
// that builds the MauiApp and hands MAUI the app's services and Application.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate : IPlatformApplication
{
	protected MauiUIApplicationDelegate() => IPlatformApplication.Current = this;

	/// <summary>Builds the app; called once at launch.</summary>
	protected abstract MauiApp CreateMauiApp();

	public IServiceProvider Services { get; private set; } = null!;

	public IApplication Application { get; private set; } = null!;

	/// <summary>What the platform's launch does: builds the app and resolves its Application.</summary>
	internal MauiApp FinishedLaunching()
	{
		var app = CreateMauiApp();
		Services = app.Services;
		Application = Services.GetRequiredService<IApplication>();
		return app;
	}
}
