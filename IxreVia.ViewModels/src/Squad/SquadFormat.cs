using System;
using System.Globalization;
using System.Linq;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Presentation-layer formatters and tone classifiers shared by the surface,
/// plus the shared thresholds their tones read by.
/// </summary>
public static class SquadFormat
{
    /// <summary>
    /// The placeholder that EffectiveCa and AskingPrice return for a missing value.
    /// </summary>
    public const string Absent = "—";
    /// <summary>
    /// Read by EffectiveCaTone: 170 and above is Good, 150 to 169 is Mid, and anything lower is
    /// Primary.
    /// </summary>
    public const int TopEffectiveCa = 170;
    public const int GoodEffectiveCa = 150;

    /// <summary>
    /// <see cref="ScoreTone.Good"/> when a share is well matched (70 %+),
    /// <see cref="ScoreTone.High"/> when it is decent (55-69 %),
    /// <see cref="ScoreTone.Mid"/> when it is patchy (40-54 %),
    /// <see cref="ScoreTone.Low"/> when it is weak (under 40 %) - one rule for
    /// the share the report shows.
    /// </summary>
    public static ScoreTone RagTone(double percent) => percent switch
    {
        >= 70 => ScoreTone.Good,
        >= 55 => ScoreTone.High,
        >= 40 => ScoreTone.Mid,
        _ => ScoreTone.Low,
    };

    /// <summary>
    /// Unlike the invariant-culture formatters here, this follows the user's locale, so 7.24 shows
    /// as "7.2" or "7,2".
    /// </summary>
    public static string Fit(double fit) =>
        fit.ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>
    /// A player's effective ability: <see cref="ScoreTone.Good"/> when elite,
    /// <see cref="ScoreTone.Mid"/> when strong,
    /// <see cref="ScoreTone.Primary"/> when below threshold.
    /// </summary>
    public static ScoreTone EffectiveCaTone(int value) => value switch
    {
        >= TopEffectiveCa => ScoreTone.Good,
        >= GoodEffectiveCa => ScoreTone.Mid,
        _ => ScoreTone.Primary,
    };

    /// <summary>
    /// A half-star rating (0-5, snapped to the nearest half) carrying its number in
    /// the star symbol itself (<c>3½★</c>).
    /// </summary>
    public static string Stars(double stars)
    {
        // Clamps to 0-5, doubles, then rounds halves away from zero, giving 0-10 halves. For
        // example, 3.74 becomes 7.48 and then 7, while 3.75 becomes 7.5 and then 8.
        int halves = (int)Math.Round(Math.Clamp(stars, 0, 5) * 2,
            MidpointRounding.AwayFromZero);
        // Seven halves gives 3 whole stars with a remainder, so the result is "3½★".
        int whole = halves / 2;
        // The digit is dropped only for a lone half: 1 half gives "½★", 0 gives "0★" and 10 gives
        // "5★".
        return (whole > 0 || halves % 2 == 0
                ? whole.ToString(CultureInfo.InvariantCulture) : "")
            + (halves % 2 == 1 ? "½" : "") + "★";
    }

    /// <summary>
    /// <see cref="ScoreTone.Good"/> (4.5★+), <see cref="ScoreTone.Mid"/> (3.5★+),
    /// <see cref="ScoreTone.Primary"/> below.
    /// </summary>
    public static ScoreTone StarsTone(double stars) => stars switch
    {
        >= 4.5 => ScoreTone.Good,
        >= 3.5 => ScoreTone.Mid,
        _ => ScoreTone.Primary,
    };

    /// <summary>
    /// The effective ability as text, whole numbers bare and fractions to one
    /// place - else the half-star rating for the position.
    /// </summary>
    public static string EffectiveCaText(double effectiveCa, string positionKey,
        FigureFormat figures)
    {
        // Whole values print bare and fractions to one place, in invariant culture: 152 gives
        // "152" and 152.5 gives "152.5".
        ArgumentNullException.ThrowIfNull(figures);
        return figures.ShowsAbility
            ? effectiveCa.ToString(effectiveCa % 1 == 0 ? "0" : "0.0",
                CultureInfo.InvariantCulture)
            : Stars(figures.Stars.Stars(positionKey, effectiveCa));
    }

    /// <summary>
    /// A player's effective ability or star rating with its tone -
    /// <see cref="FigureFormat.ShowsAbility"/> picks <see cref="EffectiveCaText"/> /
    /// <see cref="EffectiveCaTone"/> or <see cref="Stars"/> /
    /// <see cref="StarsTone"/>; a placeholder dash for a missing value.
    /// </summary>
    public static (string Text, ScoreTone Tone) EffectiveCa(int? effectiveCa,
        string positionKey, FigureFormat figures)
    {
        ArgumentNullException.ThrowIfNull(figures);
        // A null value returns the dash with ScoreTone.None before figures.Stars is consulted.
        return effectiveCa is not int value ? (Absent, ScoreTone.None)
            : (EffectiveCaText(value, positionKey, figures),
                figures.ShowsAbility ? EffectiveCaTone(value)
                    : StarsTone(figures.Stars.Stars(positionKey, value)));
    }

    /// <summary>
    /// Abbreviates a strength tier - only the two long tiers shorten, the rest
    /// already fit their column.
    /// </summary>
    public static string Short((string Text, ScoreTone Tone) figure) => Short(figure.Text);

    public static string Short(string text) => text switch
    {
        "Excellent" => "Exc",
        "Average" => "Avg",
        _ => text,
    };

    /// <summary>
    /// The attribute tints - <see cref="ScoreTone.Mid"/> (8+),
    /// <see cref="ScoreTone.High"/> (11+), <see cref="ScoreTone.Good"/>
    /// (15+), and <see cref="ScoreTone.Low"/> for a weak rating below 8.
    /// </summary>
    public static ScoreTone AttributeTone(int value) => value switch
    {
        >= 15 => ScoreTone.Good,
        >= 11 => ScoreTone.High,
        >= 8 => ScoreTone.Mid,
        _ => ScoreTone.Low,
    };

    /// <summary>
    /// Abbreviates a playing-time tier to fit the planner's columns.
    /// </summary>
    public static string ShortPlayingTime(string tier) => tier switch
    {
        "Star Player" => "Star",
        "Important Player" => "Important",
        "Regular Starter" => "Regular",
        "Squad Player" => "Squad",
        "Fringe Player" => "Fringe",
        "Breakthrough Prospect" => "Breakthru",
        "Future Prospect" => "Future",
        "First Choice Goalkeeper" => "1st GK",
        "Not set" => "None",
        _ => tier,
    };

    /// <summary>
    /// A contract's time remaining, in fractional years (0 once expired).
    /// </summary>
    public static double ContractYearsLeft(DateOnly expiry) =>
        Math.Max(0, (expiry.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber)
            / 365.25);

    /// <summary>
    /// A contract's remaining-years tone: <see cref="ScoreTone.Low"/> under a
    /// year, <see cref="ScoreTone.Mid"/> under two, <see cref="ScoreTone.Good"/>
    /// otherwise.
    /// </summary>
    public static ScoreTone ContractYearsTone(double years) => years switch
    {
        < 1 => ScoreTone.Low,
        < 2 => ScoreTone.Mid,
        _ => ScoreTone.Good,
    };

    /// <summary>
    /// Parses a date with the invariant culture.
    /// </summary>
    public static bool TryParseDate(string text, out DateOnly date) =>
        DateOnly.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);

    /// <summary>
    /// A money amount abbreviated (billions and millions to at most two decimals,
    /// thousands whole) - <paramref name="gbp"/> is the whole figure.
    /// </summary>
    public static string Money(long gbp)
    {
        // Tiers are chosen by magnitude and the sign is reapplied afterwards. 2_500_000 gives
        // "£2.5M" and 1_234_567_890 gives "£1.23B". The tier is picked before rounding, so 45_600
        // gives "£46K" and 999_600 gives "£1000K". Math.Abs throws OverflowException for
        // long.MinValue.
        long magnitude = Math.Abs(gbp);
        string text = magnitude >= 1_000_000_000
            ? string.Create(CultureInfo.InvariantCulture, $"£{magnitude / 1e9:0.##}B")
            : magnitude >= 1_000_000
                ? string.Create(CultureInfo.InvariantCulture, $"£{magnitude / 1e6:0.##}M")
                : magnitude >= 1_000
                    ? string.Create(CultureInfo.InvariantCulture, $"£{magnitude / 1e3:0}K")
                    : string.Create(CultureInfo.InvariantCulture, $"£{magnitude:N0}");
        // The prefix is the typographic minus U+2212, not an ASCII hyphen, so -2_500_000 gives
        // "−£2.5M".
        return gbp < 0 ? "−" + text : text;
    }

    /// <summary>
    /// The asking-price words against the shared no-sale rule
    /// (<see cref="LikelyPriceColumns.IsNotForSale"/>): an absent figure's
    /// placeholder, the not-for-sale words, else a money abbreviation.
    /// </summary>
    public static string AskingPrice(long? gbp) =>
        gbp is null ? Absent
        : LikelyPriceColumns.IsNotForSale(gbp) ? "Not available"
        : Money(gbp.Value);

    /// <summary>
    /// True exactly when AskingPrice would show a money figure rather than the dash or "Not
    /// available".
    /// </summary>
    public static bool IsQuotedPrice(long? gbp) =>
        gbp is not null && !LikelyPriceColumns.IsNotForSale(gbp);
}
