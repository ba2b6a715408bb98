namespace FMTools.Projection;

/// <summary>
/// The expected projected ability: the current ability plus the non-negative growth budget, clamped to
/// [current, potential target]; never below current, and exactly current when the potential target does not
/// exceed it. When the current ability is not positive, the potential target is returned.
/// </summary>
public static class ProjectedAbility {
    public static int For(int currentAbility, int potentialTarget, double growthBudget) {
        if (currentAbility <= 0) return potentialTarget; // not derivable from the export; never read as a real 1
        // Negative growth is treated as zero before rounding, and midpoints round away from zero:
        // current 70 with growth 2.5 gives 73.
        int projected = (int)Math.Round(currentAbility + Math.Max(0, growthBudget), MidpointRounding.AwayFromZero);
        // When the target does not exceed current, growth is ignored: current 80 with target 75
        // stays 80.
        return potentialTarget > currentAbility ? Math.Clamp(projected, currentAbility, potentialTarget) : currentAbility;
    }

    /// <summary>Overload that pulls the growth budget from an already-computed
    /// <see cref="AttributeProjectionResult" /> and forwards to <see cref="For(int, int, double)" />.</summary>
    public static int For(AttributeProjectionResult result, int currentAbility, int potentialTarget) {
        ArgumentNullException.ThrowIfNull(result);
        return For(currentAbility, potentialTarget, result.EstimatedGrowthBudget);
    }
}
