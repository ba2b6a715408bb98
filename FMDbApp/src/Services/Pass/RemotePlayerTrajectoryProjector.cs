/*
 * Converts the player, target age and optional playing-time plan to wire form, asks the server for
 * the trajectory and converts the answer back. Call failures become a
 * ProjectionUnavailableException that carries a sign-in hint when a pass is needed.
 */
using IxreVia.Wire;
using FMTools.Projection;

namespace FMDbApp.Services.Pass;

// Projects one player's path to a target age on the desktop server.
public sealed class RemotePlayerTrajectoryProjector : IPlayerTrajectoryProjector
{
    private readonly BackroomClient _client;

    public RemotePlayerTrajectoryProjector(BackroomClient client)
    {
        _client = client;
    }

    public async Task<PlayerTrajectory> ProjectAsync(
        HiddenProjectionInput input,
        int targetAge,
        PlayingTimePlan? playing = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var path = DesktopWire.FromWire(
                await _client.TrajectoryAsync(DesktopWire.ToWire(input, targetAge, playing), cancellationToken));
            // An answer with no path points is treated as unavailable rather than handed to
            // callers as an empty trajectory.
            if (path.Path.Count == 0)
                throw new ProjectionUnavailableException("The server answered with no path.", null);
            return path;
        }
        catch (BackroomCallException ex)
        {
            // Pass and signed-out failures get the sign-in hint; any other failure keeps the
            // server's message, and the original exception stays as the inner one.
            throw new ProjectionUnavailableException(
                ex.NeedsPass || ex.Code == "signed_out"
                    ? "Projecting him to any age is part of the pass. Sign in with a pass in the settings (the gear) to use it."
                    : ex.Message, ex);
        }
    }
}
