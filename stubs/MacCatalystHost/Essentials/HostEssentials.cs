// Stand-in for the Mac Catalyst host's platform services: installs this host's versions of what the
// platform gives MAUI's Essentials. MAUI 10.0.100 keeps its SetDefault / SetCurrent entry points
// internal (the platform builds of MAUI call them themselves), so they are reached by name.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace MacCatalystHost;

static class HostEssentials
{
	/// <summary>Hands MAUI the main thread and the platform services, with files under <paramref name="dataFolder"/>.</summary>
	public static void Install(string dataFolder, HostDispatcher main)
	{
		HostDispatcherProvider.Instance.Main = main;
		DispatcherProvider.SetCurrent(HostDispatcherProvider.Instance);
		Call(typeof(MainThread), "SetCustomImplementation",
			(Func<bool>)(() => !main.IsDispatchRequired),
			(Action<Action>)(action => main.Dispatch(action)));

		Call(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(dataFolder, "Preferences")));
		Call(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(dataFolder, "SecureStorage", "items.json")));
		Call(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataFolder, AppContext.BaseDirectory));
		Call(typeof(Launcher), "SetDefault", new HostLauncher());
		Call(typeof(Browser), "SetDefault", new HostBrowser());
		Call(typeof(Clipboard), "SetDefault", new HostClipboard());
		Call(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
	}

	static void Call(Type facade, string name, params object[] arguments)
	{
		var method = facade.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
			?? throw new MissingMethodException(facade.FullName, name);
		method.Invoke(null, arguments);
	}
}
