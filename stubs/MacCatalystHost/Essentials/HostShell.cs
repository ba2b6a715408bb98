// Stand-in for the Mac Catalyst host's launcher, browser, clipboard and device information. This host
// has no desktop to open a link or file in: the launcher and browser print what they were asked to
// open. The clipboard holds its text in the process. Handed to MAUI through Launcher.SetDefault,
// Browser.SetDefault, Clipboard.SetDefault and DeviceInfo.SetCurrent.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;

namespace MacCatalystHost;

sealed class HostLauncher : ILauncher
{
	public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

	public Task<bool> OpenAsync(Uri uri)
	{
		Console.WriteLine($"[host] open {uri}");
		return Task.FromResult(true);
	}

	public Task<bool> OpenAsync(OpenFileRequest request)
	{
		Console.WriteLine($"[host] open file {request.File?.FullPath}");
		return Task.FromResult(true);
	}

	public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

sealed class HostBrowser : IBrowser
{
	public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
	{
		Console.WriteLine($"[host] browse {uri}");
		return Task.FromResult(true);
	}
}

sealed class HostClipboard : IClipboard
{
	string? text;

	public bool HasText => !string.IsNullOrEmpty(text);

	public event EventHandler<EventArgs>? ClipboardContentChanged;

	public Task SetTextAsync(string? value)
	{
		text = value;
		ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
		return Task.CompletedTask;
	}

	public Task<string?> GetTextAsync() => Task.FromResult(text);
}

sealed class HostDeviceInfo : IDeviceInfo
{
	public string Model => "";
	public string Manufacturer => "";
	public string Name => Environment.MachineName;
	public string VersionString => Environment.OSVersion.VersionString;
	public Version Version => Environment.OSVersion.Version;
	public DevicePlatform Platform => DevicePlatform.MacCatalyst;
	public DeviceIdiom Idiom => DeviceIdiom.Desktop;
	public DeviceType DeviceType => DeviceType.Physical;
}
