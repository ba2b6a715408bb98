// Stands in for the remote account server: starts the stand-in on the address given as the
// first argument, else ACCOUNT_SERVER_URL, else http://127.0.0.1:7210. "--min-version X" (or
// ACCOUNT_SERVER_MIN_VERSION) makes it refuse builds older than X as too old.
using Microsoft.Extensions.Hosting;

namespace AccountServer;

public static class Program
{
    public const string UrlVariable = "ACCOUNT_SERVER_URL";
    public const string MinVersionVariable = "ACCOUNT_SERVER_MIN_VERSION";
    public const string DefaultUrl = "http://127.0.0.1:7210";

    public static async Task Main(string[] args)
    {
        string? url = null;
        var minVersion = Environment.GetEnvironmentVariable(MinVersionVariable);
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--min-version" && i + 1 < args.Length)
                minVersion = args[++i];
            else
                url ??= args[i];
        }
        url ??= Environment.GetEnvironmentVariable(UrlVariable);
        if (string.IsNullOrEmpty(url))
            url = DefaultUrl;

        await using var server = StandInAccountServer.Create(url, string.IsNullOrEmpty(minVersion) ? null : minVersion);
        await server.StartAsync();
        Console.WriteLine("Stand-in account server listening on " + string.Join(", ", StandInAccountServer.Addresses(server)));
        await server.WaitForShutdownAsync();
    }
}
