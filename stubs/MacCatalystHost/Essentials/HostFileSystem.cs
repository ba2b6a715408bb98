// Stand-in for the Mac Catalyst host's file system: the app's data and cache folders under the
// host's data folder, and the app package files served from the app's output folder (the bundle's
// resources on the platform), handed to MAUI through FileSystem.SetCurrent.
using Microsoft.Maui.Storage;

namespace MacCatalystHost;

sealed class HostFileSystem(string dataFolder, string packageFolder) : IFileSystem
{
	public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataFolder, "Caches")).FullName;

	public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(dataFolder, "AppData")).FullName;

	public Task<Stream> OpenAppPackageFileAsync(string filename)
	{
		var path = PackagePath(filename);
		if (!File.Exists(path))
			throw new FileNotFoundException($"No app package file '{filename}'.", path);
		return Task.FromResult<Stream>(File.OpenRead(path));
	}

	public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

	string PackagePath(string filename)
	{
		ArgumentException.ThrowIfNullOrEmpty(filename);
		return Path.Combine(packageFolder, filename.Replace('\\', Path.DirectorySeparatorChar));
	}
}
