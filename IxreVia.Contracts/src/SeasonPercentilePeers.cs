namespace IxreVia.Contracts;

/// <summary>Which peer group a season centile ranks a figure within.</summary>
public enum SeasonPercentilePeers
{
    /// <summary>
    /// League is 0 and the default, and appending keeps existing values stable.
    /// </summary>
    League,
    AllLeagues,
    Weighted,
}
