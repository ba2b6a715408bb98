/*
 * Projects one input to a target age with an optional playing-time plan; MaxAge is 40.
 */
using FMTools.Models;

namespace FMTools.Projection;

public interface IPlayerTrajectoryProjector
{
    const int MaxAge = 40;

    Task<PlayerTrajectory> ProjectAsync(HiddenProjectionInput input, int targetAge, PlayingTimePlan? playing = null, CancellationToken cancellationToken = default);
}
