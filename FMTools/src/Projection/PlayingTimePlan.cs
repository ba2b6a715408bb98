namespace FMTools.Projection;

/// <summary>
/// Per-season playing-time plan. <paramref name="Overall" /> is the aggregated value for tooling that
/// prints a single figure; <paramref name="Seasons" /> carries one category per projected season.
/// A null or out-of-range season falls back to <paramref name="Overall" />, which keeps a one-season plan
/// supplied as just its overall value source-compatible for callers that only model one season.
/// </summary>
public sealed record PlayingTimePlan(PlayingTime Overall, IReadOnlyList<PlayingTime>? Seasons = null) {
    /// <summary>The category in effect for the given (zero-based) season index; <see cref="Overall" /> when no per-season plan applies.</summary>
    public PlayingTime For(int index) => Seasons is not null && index < Seasons.Count ? Seasons[index] : Overall;

    /// <summary>
    /// The minutes figure used for a playing-time category, or <c>null</c>
    /// for <see cref="PlayingTime.AsFound" />, which is treated as unknown.
    /// </summary>
    public static double? MinutesFor(PlayingTime time) => time switch {
        PlayingTime.Regular => 2_500,
        PlayingTime.Rotation => 1_250,
        PlayingTime.Rarely => 250,
        PlayingTime.None => 0,
        _ => null
    };

    /// <summary>True when the plan is average playing time overall and in every season.</summary>
    public bool IsAverage => Overall == PlayingTime.AsFound && (Seasons is null || Seasons.All(s => s == PlayingTime.AsFound));

    /// <summary>The neutral, unknown-deployment plan.</summary>
    public static readonly PlayingTimePlan Average = new(PlayingTime.AsFound);
}
