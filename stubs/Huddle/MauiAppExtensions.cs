// Stands in for the Huddle library (Huddle.Server): starting the registered server once the app is built.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Hosting;

namespace Huddle.Server;

public static class MauiAppExtensions
{
    /// <summary>
    /// Starts the server registered with <c>AddHuddle(...).Server.Build()</c> and waits until it listens.
    /// A server that cannot listen (say, the port is taken) is logged and stays not running.
    /// </summary>
    public static void StartHuddle(this MauiApp app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var server = (HuddleServer)app.Services.GetRequiredService<IMobileServer>();
        try
        {
            // Off the caller's thread, so a UI synchronization context is not waited on.
            Task.Run(server.StartAsync).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Net.Sockets.SocketException or FormatException)
        {
            (app.Services.GetService<ILoggerFactory>()?.CreateLogger("Huddle.Server") ?? NullLogger.Instance)
                .LogWarning(ex, "Huddle: the server could not start");
        }
    }
}
