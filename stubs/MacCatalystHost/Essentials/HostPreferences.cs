// Stand-in for the Mac Catalyst host's preferences store (NSUserDefaults on the platform): one JSON
// file per shared name under the host's data folder, handed to MAUI through Preferences.SetDefault.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace MacCatalystHost;

sealed class HostPreferences(string folder) : IPreferences
{
	readonly Dictionary<string, Dictionary<string, string>> stores = new();

	public bool ContainsKey(string key, string? sharedName = null)
	{
		lock (stores)
			return Store(sharedName).ContainsKey(key);
	}

	public void Remove(string key, string? sharedName = null)
	{
		lock (stores)
		{
			if (Store(sharedName).Remove(key))
				Save(sharedName);
		}
	}

	public void Clear(string? sharedName = null)
	{
		lock (stores)
		{
			Store(sharedName).Clear();
			Save(sharedName);
		}
	}

	public void Set<T>(string key, T value, string? sharedName = null)
	{
		lock (stores)
		{
			// A null value removes the key, as on the platform.
			if (value is null)
				Store(sharedName).Remove(key);
			else
				Store(sharedName)[key] = value switch
				{
					DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
					DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
					IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
					string or bool => value.ToString()!,
					_ => throw new NotSupportedException($"Preferences cannot store {typeof(T)}."),
				};
			Save(sharedName);
		}
	}

	public T Get<T>(string key, T defaultValue, string? sharedName = null)
	{
		string? text;
		lock (stores)
		{
			if (!Store(sharedName).TryGetValue(key, out text))
				return defaultValue;
		}
		var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
		object value = type == typeof(string) ? text
			: type == typeof(bool) ? bool.Parse(text)
			: type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
			: type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
			: Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		return (T)value;
	}

	string PathOf(string? sharedName) => Path.Combine(folder, (string.IsNullOrEmpty(sharedName) ? "default" : sharedName) + ".json");

	Dictionary<string, string> Store(string? sharedName)
	{
		var name = sharedName ?? "";
		if (!stores.TryGetValue(name, out var store))
		{
			var path = PathOf(sharedName);
			store = File.Exists(path)
				? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
				: new();
			stores[name] = store;
		}
		return store;
	}

	void Save(string? sharedName)
	{
		Directory.CreateDirectory(folder);
		var path = PathOf(sharedName);
		// Every change rewrites the shared name's whole store, writing a temporary file and then
		// moving it over the old one. On the platform, NSUserDefaults saves changes to disk on its
		// own schedule, not on each call.
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(Store(sharedName)));
		File.Move(path + ".tmp", path, overwrite: true);
	}
}
