/*
 * Declares the maturity and solve-status enums, the build service contract, and the
 * starting-ability rule. Potential is clamped to 1–200, scaled by the maturity head start and
 * rounded half away from zero. The result is then kept between 20 and potential minus 20, and
 * never below 20.
 */
using FMTools.Models.Attributes;
using FMTools.Projection;

namespace FMTools.Builder;

public enum LegendMaturity
{
    Late,
    Normal,
    Early,
    VeryEarly,
}

public enum MatureSolveStatus
{
    Solved,
    AbilityTooHigh,
    AbilityTooLow,
}

public static class PlayerBuildStart
{
    public const int MinimumYouthAbility = 20;
    public const int MinimumHeadroom = 20;

    public static int AbilityFor(LegendMaturity maturity, int potentialAbility)
    {
        var pa = Math.Clamp(potentialAbility, 1, 200);
        // With a head start of 0.5, potential 150 gives 75, which lies within 20–130; potential 30
        // gives exactly 20.
        return Math.Clamp((int)Math.Round(pa * LegendDevelopment.HeadStart(maturity), MidpointRounding.AwayFromZero), MinimumYouthAbility, Math.Max(MinimumYouthAbility, pa - MinimumHeadroom));
    }
}

public interface IPlayerBuildService
{
    Task<PlayerBuildResult> BuildPlayerAsync(PlayerBuildRequest request, CancellationToken cancellationToken = default);
    Task<LegendBuildResult> BuildLegendAsync(LegendBuildRequest request, CancellationToken cancellationToken = default);
}
