// Stand-in for the Mac Catalyst host's Foundation.NSBundle: the running app's bundle, which here is
// the app's output folder.
namespace Foundation;

public sealed class NSBundle
{
	NSBundle(string bundlePath) => BundlePath = bundlePath;

	/// <summary>The bundle of the running app.</summary>
	public static NSBundle MainBundle { get; } = new(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));

	/// <summary>The bundle's folder.</summary>
	public string BundlePath { get; }
}
