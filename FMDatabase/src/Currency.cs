namespace FMDatabase;

/// <summary>
/// One row of the game's currency table: its unique id, name, unit, symbol and its rate
/// against the pound (the amount of it a pound buys), so pounds = amount / RatePerGbp.
/// </summary>
public sealed record Currency(int Uid, string Name, string Unit, string Symbol, double RatePerGbp);

/// <summary>
/// The compact <c>curr</c> codes the competition rules carry, mapped to the currency they name.
/// </summary>
/// <remarks>
/// A code is not the currency's unique id; each mapping names the currency by its table name and
/// says what it rests on. A rule without a code is in pounds; a code with no mapping here is
/// unknown and is never read as pounds.
/// </remarks>
public static class CurrencyCodes
{
    /// <summary>One known code, the currency it stands for, and the evidence for it.</summary>
    public sealed record Mapping(int Code, string CurrencyName, string Evidence);

    /// <summary>Every known code.</summary>
    public static IReadOnlyList<Mapping> All { get; } =
    [
        new(23, "Turkish Lira", "every non-zero amount carrying it is in a Turkish competition's rules"),
    ];

    /// <summary>
    /// <paramref name="amount"/> in pounds: as it is without a code; through the mapped currency's
    /// rate otherwise. Null for an unknown code, or a currency missing from
    /// <paramref name="currencies"/> or without a positive rate.
    /// </summary>
    public static double? ToPounds(long amount, int? code, IReadOnlyDictionary<int, Currency> currencies)
    {
        ArgumentNullException.ThrowIfNull(currencies);
        if (code is null) return amount;
        if (All.FirstOrDefault(m => m.Code == code) is not { } mapping) return null;
        // Names match exactly; when several currencies share a name, the first one enumerated wins.
        var currency = currencies.Values.FirstOrDefault(c => string.Equals(c.Name, mapping.CurrencyName, StringComparison.Ordinal));
        return currency is { RatePerGbp: > 0 } ? amount / currency.RatePerGbp : null;
    }
}
