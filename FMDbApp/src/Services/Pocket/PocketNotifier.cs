using Huddle.Server;
using Microsoft.Extensions.Logging;

namespace FMDbApp.Services.Pocket;

/// <summary>
/// Tells the linked phones when something changes: a holiday just filed, or a refresh that brought
/// new data. A phone that cannot be reached is not an error; it is only logged.
/// </summary>
public sealed class PocketNotifier(SaveWatchService saves, IMobileServer server, ILogger<PocketNotifier> logger)
{
    private bool _started;

    public void Start()
    {
        // Handlers are attached only once, because a second Start would otherwise send every
        // notice twice.
        if (_started) return;
        _started = true;
        saves.HolidayFiled += () =>
        {
            // Not awaited, so the save watcher is not held up. SendAsync catches its own failures
            // apart from running out of memory.
            SendAsync("ixrevia-pocket/holiday");
        };
        saves.DatabaseUpdated += outcome =>
        {
            SendAsync("ixrevia-pocket/career");
        };
    }

    private async Task SendAsync(string notice)
    {
        try
        {
            var result = await server.SendMessageToClientsAsync(notice);
            // Phones that missed a notice are only logged, and the notice is not sent to them
            // again.
            if (result.UnableToSendTo.Length > 0)
                logger.LogDebug(
                    "Pocket: {Notice} did not reach {Count} phone(s)", notice, result.UnableToSendTo.Length);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogDebug(ex, "Pocket: could not send {Notice}", notice);
        }
    }
}
