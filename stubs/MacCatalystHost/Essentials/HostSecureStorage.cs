// Stand-in for the Mac Catalyst host's secure storage (the keychain on the platform): a JSON file
// under the host's data folder readable by the current user only, handed to MAUI through
// SecureStorage.SetDefault.
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace MacCatalystHost;

sealed class HostSecureStorage(string path) : ISecureStorage
{
	readonly object gate = new();

	public Task<string?> GetAsync(string key)
	{
		lock (gate)
			return Task.FromResult(Load().TryGetValue(key, out var value) ? value : null);
	}

	public Task SetAsync(string key, string value)
	{
		ArgumentNullException.ThrowIfNull(value);
		lock (gate)
		{
			var items = Load();
			items[key] = value;
			Save(items);
		}
		return Task.CompletedTask;
	}

	public bool Remove(string key)
	{
		lock (gate)
		{
			var items = Load();
			if (!items.Remove(key))
				return false;
			Save(items);
			return true;
		}
	}

	public void RemoveAll()
	{
		lock (gate)
			Save(new());
	}

	Dictionary<string, string?> Load() => File.Exists(path)
		? JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(path)) ?? new()
		: new();

	void Save(Dictionary<string, string?> items)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var temp = path + ".tmp";
		File.WriteAllText(temp, "");
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
		File.WriteAllText(temp, JsonSerializer.Serialize(items));
		File.Move(temp, path, overwrite: true);
	}
}
