// Stand-in for CommunityToolkit.Maui: the builder hook UseMauiCommunityToolkit and its options.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

/// <summary>Options handed to the UseMauiCommunityToolkit callback.</summary>
public class Options
{
	internal static DefaultPopupSettings? PopupDefaults { get; private set; }
	internal static DefaultPopupOptionsSettings? PopupOptionsDefaults { get; private set; }

	/// <summary>Sets the values each new popup starts from.</summary>
	public void SetPopupDefaults(DefaultPopupSettings settings) => PopupDefaults = settings;

	/// <summary>Sets the frame (shape, shadow) each shown popup is drawn in.</summary>
	public void SetPopupOptionsDefaults(DefaultPopupOptionsSettings settings) => PopupOptionsDefaults = settings;
}

public static class AppBuilderExtensions
{
	/// <summary>Applies the toolkit's options; the toolkit needs no services of its own here.</summary>
	public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder, Action<Options>? options = null)
	{
		options?.Invoke(new Options());
		return builder;
	}
}
