namespace IxreVia.Contracts;

/// <summary>
/// The database's two-layer player figure. Layer 1, <see cref="PriceGbp"/>, is what FM thinks the club would
/// sell for, in GBP. Layer 2, <see cref="NotForSaleGbp"/>, is the sentinel for "FM will not sell at any price".
/// </summary>
public static class LikelyPriceColumns
{
    /// <summary>
    /// The first-layer value: what FM thinks the club would sell for, in GBP. Integer, nullable -
    /// genuinely "never assessed", distinct from <see cref="NotForSaleGbp"/> (a deliberate sentinel: FM
    /// assessed this player and decided there is no realistic market).
    /// </summary>
    public const string PriceGbp = "AskingPriceGbp";

    /// <summary>
    /// 300,000,000 GBP - FM's own "not for sale" sentinel.
    /// </summary>
    public const long NotForSaleGbp = 300_000_000L;

    /// <summary>
    /// What the display layer renders for a player <see cref="IsNotForSale"/> instead of a literal £300,000,000.
    /// </summary>
    public const string NotForSaleText = "Not available";

    /// <summary>
    /// The column recording how the price was arrived at.
    /// </summary>
    public const string Basis = "AskingPriceBasis";

    /// <summary>
    /// Returns whether a player is FM-not-for-sale. Named rather than inlined at each call site, so that
    /// every reader applies the identical rule.
    /// </summary>
    public static bool IsNotForSale(long? priceGbp) => priceGbp.GetValueOrDefault() == NotForSaleGbp;

    /// <summary>
    /// Every column this surface declares, with its SQLite type.
    /// </summary>
    public static IReadOnlyList<(string Name, string SqliteType)> All { get; } =
    [
        (PriceGbp,                            "INTEGER"),
        (Basis,                               "TEXT COLLATE NOCASE"),
    ];

    /// <summary>
    /// The columns indexed so the list-page filter and sort operations read an index rather than scanning
    /// every player's value.
    /// </summary>
    public static IReadOnlyList<string> Indexed { get; } =
    [
        PriceGbp,
    ];

    /// <summary>
    /// The earlier likely-price columns, retired and no longer carried.
    /// </summary>
    public static IReadOnlyList<string> Retired { get; } =
    [
        "LikelyPriceLowGbp",
        "LikelyPriceMidGbp",
        "LikelyPriceHighGbp",
        "LikelyPriceFilterGbp",
        "LikelyPriceBasis",
        "LikelyPriceConfidence",
        "LikelyPriceFactors",
    ];
}
