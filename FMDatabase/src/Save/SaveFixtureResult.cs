namespace FMDatabase.Save;

/// <summary>The result carried by one save fixture row.</summary>
/// <param name="HomeAfterExtraTime">Home goals including extra time, or null when the tie ended in normal time.</param>
/// <param name="AwayAfterExtraTime">Away goals including extra time, or null when the tie ended in normal time.</param>
/// <param name="HomePenalties">Home penalty-shootout goals, or null when there was no shootout.</param>
/// <param name="AwayPenalties">Away penalty-shootout goals, or null when there was no shootout.</param>
/// <param name="HomeAggregate">Home goals across both legs of a two-leg tie, or null otherwise.</param>
/// <param name="AwayAggregate">Away goals across both legs of a two-leg tie, or null otherwise.</param>
/// <param name="HomeResult">The home side's fixture outcome.</param>
/// <param name="AwayResult">The away side's fixture outcome, on the same scale.</param>
public sealed record SaveFixtureResult(
    int HomeGoals,
    int AwayGoals,
    int? HomeAfterExtraTime,
    int? AwayAfterExtraTime,
    int? HomePenalties,
    int? AwayPenalties,
    int? HomeAggregate,
    int? AwayAggregate,
    int HomeResult,
    int AwayResult)
{
    /// <summary>The side's real score: the extra-time figure when the tie went that far; penalties are not counted.</summary>
    public int FinalHome => HomeAfterExtraTime ?? HomeGoals;

    /// <inheritdoc cref="FinalHome"/>
    public int FinalAway => AwayAfterExtraTime ?? AwayGoals;
}
