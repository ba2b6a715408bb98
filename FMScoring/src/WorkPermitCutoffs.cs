namespace FMScoring;

/// <summary>
///     The work permit rule's cut-offs, in one place rather than merged into the game's constants.
/// </summary>
public sealed record WorkPermitCutoffs
{
    /// <summary><see cref="Default"/>.</summary>
    public WorkPermitCutoffs() { }

    /// <summary>The game's values: minimum age 18, 10 points to pass, estimate from 12, 60 months' residency.</summary>
    public static WorkPermitCutoffs Default { get; } = new();

    /// <summary>
    /// Init-only, so a variant is built as Default with { MinimumAge = 17 }, and Default itself
    /// stays unchanged.
    /// </summary>
    public int MinimumAge { get; init; } = 18;

    public int PassPoints { get; init; } = 10;

    public int WillGetPoints { get; init; } = 12;

    public int YouthMaxAge { get; init; } = 20;

    public double MinimumShare { get; init; } = 0.05;

    /// <summary>
    /// 60 months is five years.
    /// </summary>
    public int ResidencyMonths { get; init; } = 60;

    public int RecentMoveDays { get; init; } = 62;

    public int SeasonHistoryAllowance { get; init; } = 4;
}
