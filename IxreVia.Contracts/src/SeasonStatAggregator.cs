namespace IxreVia.Contracts;

/// <summary>How one stat's value is folded down across a player's seasons.</summary>
public enum SeasonStatAggregator
{
    /// <summary>
    /// Average is 0, so add new aggregators at the end to keep values.
    /// </summary>
    Average,
    WeightedAverage,
    Median,
    Sum,
    Min,
    Max,
}
