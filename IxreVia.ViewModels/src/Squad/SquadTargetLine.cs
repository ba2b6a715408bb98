using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// A purchase target row's facts: the tooltip line plus the fee counted against
/// the squad budget (<see cref="CountedGbp"/> is <c>null</c> for a later target
/// or one not for sale).
/// </summary>
public sealed record SquadTargetLine(
    long UniqueId,
    string Name,
    string ShortName,
    string Position,
    int Age,
    string Club,
    long? AskingPriceGbp,
    string Price,
    bool IsYouth,
    bool IsLater)
{
    /// <summary>
    /// The slot this shortlisted player is aimed at - empty when not linked.
    /// </summary>
    public string Slot { get; init; } = string.Empty;

    /// <summary>
    /// Only a current target with a sale figure counts. A later target, an absent price or a
    /// not-for-sale figure gives null, so budget sums skip it.
    /// </summary>
    public long? CountedGbp => !IsLater && AskingPriceGbp is { } gbp
        ? LikelyPriceColumns.IsNotForSale(gbp) ? null : gbp
        : null;

    /// <summary>
    /// The club falls back from Club to ClubName to "No club". Price and CountedGbp read the same
    /// asking price, so they agree on not-for-sale. Slot stays empty unless the caller sets it.
    /// </summary>
    public static SquadTargetLine From(SquadPlannerPlayer player, bool isYouth,
        bool Later = false) =>
        new(player.UniqueId, player.Name, player.ShortName,
            player.Row.PositionSummary, player.Age,
            player.Row.Club ?? player.Row.ClubName ?? "No club",
            player.Row.AskingPriceGbp is { } gbp ? gbp : null,
            SquadFormat.AskingPrice(
                player.Row.AskingPriceGbp is { } askingPrice
                    ? askingPrice : null),
            isYouth, Later);
}
