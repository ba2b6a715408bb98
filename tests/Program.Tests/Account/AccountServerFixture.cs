using AccountServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Storage;

namespace Program.Tests.Account;

/// <summary>
/// Starts the stand-in account server on a free loopback port and points the app's server
/// settings (IXREVIA_API, IXREVIA_FACES) at it. Where no platform preferences are installed,
/// an in-memory store takes their place so the session can restore and save.
/// </summary>
public sealed class AccountServerFixture : IAsyncLifetime
{
    private WebApplication? _server;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        try
        {
            Preferences.Default.ContainsKey("probe");
        }
        catch (NotImplementedException)
        {
            typeof(Preferences).GetMethod("SetDefault", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(null, [new MemoryPreferences()]);
        }

        _server = StandInAccountServer.Create("http://127.0.0.1:0");
        await _server.StartAsync();
        Url = StandInAccountServer.Addresses(_server)[0];
        PointAt(Url);
    }

    public static void PointAt(string url)
    {
        Environment.SetEnvironmentVariable("IXREVIA_API", url);
        Environment.SetEnvironmentVariable("IXREVIA_FACES", url);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("IXREVIA_API", null);
        Environment.SetEnvironmentVariable("IXREVIA_FACES", null);
        if (_server is not null)
            await _server.DisposeAsync();
    }

    private sealed class MemoryPreferences : IPreferences
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object?> _values = new();
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => _values.TryRemove(key, out _);
        public void Clear(string? sharedName = null) => _values.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => _values[key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null)
            => _values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
    }
}

[CollectionDefinition("Account server")]
public sealed class AccountServerCollection : ICollectionFixture<AccountServerFixture>, ICollectionFixture<Start.StartedApp>;
