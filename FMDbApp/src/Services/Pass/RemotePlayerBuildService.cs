/*
 * Sends player and legend build requests to the server under "player" and "legend", converting
 * each request to wire form. Call failures are rewrapped as BuildUnavailableException.
 */
using IxreVia.Wire;
using FMTools.Builder;

namespace FMDbApp.Services.Pass;

// The designers, answered by the desktop server.
public sealed class RemotePlayerBuildService : IPlayerBuildService
{
    private readonly BackroomClient _client;

    public RemotePlayerBuildService(BackroomClient client)
    {
        _client = client;
    }

    public Task<PlayerBuildResult> BuildPlayerAsync(PlayerBuildRequest request, CancellationToken cancellationToken = default)
        => CallAsync(() => _client.BuildAsync<PlayerBuildResult>("player", DesktopWire.ToWire(request), cancellationToken));

    public Task<LegendBuildResult> BuildLegendAsync(LegendBuildRequest request, CancellationToken cancellationToken = default)
        => CallAsync(() => _client.BuildAsync<LegendBuildResult>("legend", DesktopWire.ToWire(request), cancellationToken));

    /// <summary>
    /// The request is built and sent inside the delegate, so both builders share this single
    /// try/catch.
    /// </summary>
    private static async Task<T> CallAsync<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (BackroomCallException ex)
        {
            // When a pass is needed or the user is signed out, the sign-in hint replaces the
            // server's message; otherwise the server's message passes through, with the original
            // exception kept as the inner one.
            throw new BuildUnavailableException(
                ex.NeedsPass || ex.Code == "signed_out"
                    ? "The designers are part of the pass. Sign in with a pass in the settings (the gear) to use them."
                    : ex.Message, ex);
        }
    }
}
