/*
 * Hands iOS app startup to MAUI, which builds the app through MauiProgram.CreateMauiApp.
 */
using Foundation;

namespace FMDbApp;

/// <summary>
/// Registers the class with the Objective-C runtime under this name.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
