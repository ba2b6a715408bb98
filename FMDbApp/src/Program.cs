using Foundation;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Velopack;

namespace FMDbApp;

public class Program
{
	// This is the main entry point of the application.
	static void Main(string[] args)
	{
		// Must run first, because UIApplication.Main does not return while the app runs.
		RunVelopack(args);
		UIKit.UIApplication.Main(args, null, typeof(AppDelegate));
	}

	/// <summary>
	/// Pins Velopack's detected operating system to macOS when its own detection
	/// did not report it, then runs the Velopack startup hooks. Failures are logged
	/// and the app keeps launching without updates.
	/// </summary>
	[DynamicDependency(DynamicallyAccessedMemberTypes.PublicMethods | DynamicallyAccessedMemberTypes.NonPublicMethods | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(VelopackRuntimeInfo))]
	private static void RunVelopack(string[] args)
	{
		try
		{
			// Sets the public static SystemOs property through reflection. The DynamicDependency
			// attribute keeps it from being trimmed.
			if (!VelopackRuntimeInfo.IsOSX) typeof(VelopackRuntimeInfo).GetProperty("SystemOs", BindingFlags.Static | BindingFlags.Public)!.SetValue(null, RuntimeOs.OSX);
			VelopackApp.Build().SetArgs(args).Run();
		}
		catch (Exception ex)
		{
			// Catches every failure so the UI still starts, just without updates.
			Console.Error.WriteLine($"Velopack could not start; running without updates: {ex}");
		}
	}
}
