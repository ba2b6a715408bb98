namespace IxreVia.Contracts.Billing;

/// <summary>
/// The things you can buy, without the provider's naming of them.
///
/// A pass is a full year for a one-off fee, and it grants the whole BACKROOM tier for that
/// year through <see cref="PassRules.TierFor"/>.
///
/// Faces is a subscription, monthly or yearly, on the Normal or the Heavy plan.
///
/// The same names are what the app sends when it starts a purchase and what the server
/// keeps when it records one, so both sides are built from this one file.
/// </summary>
public static class BillingProducts
{
    /// <summary>A year of the pass, a one-time purchase.</summary>
    public const string Pass = "pass";

    /// <summary>The monthly Faces subscription, at the normal plan's allowance (25,000 a month).</summary>
    public const string FacesMonthly = "faces-month";

    /// <summary>The yearly Faces subscription, at the normal plan's allowance.</summary>
    public const string FacesYearly = "faces-year";

    /// <summary>The monthly Faces subscription, on the higher allowance (60,000 a month).</summary>
    public const string FacesHeavyMonthly = "faces-heavy-month";

    /// <summary>The yearly Faces subscription, on the higher allowance.</summary>
    public const string FacesHeavyYearly = "faces-heavy-year";

    /// <summary>When a pass ends: exactly a year on from when it started.</summary>
    public static DateTime PassEnds(DateTime startsUtc)
        => startsUtc.AddYears(1);

    /// <summary>
    /// The product a client asked for, by product or by tier-plus-interval, as one of
    /// the constants above. Null when it is neither. The tier-only spelling (tier
    /// "faces", no interval) means the normal monthly subscription.
    /// </summary>
    public static string? Parse(string plan, string interval)
    {
        // A null plan or interval reads as empty rather than throwing, and surrounding spaces and
        // letter case are ignored, so " Faces " still matches.
        var tier = (plan ?? "").Trim().ToLowerInvariant();
        // Any interval other than these three words, including empty, means monthly.
        var yearly = (interval ?? "").Trim().ToLowerInvariant()
            is "year" or "yearly" or "annual";

        // A full product name passes through unchanged and ignores the interval, so "faces-month"
        // with interval "year" stays monthly. "backroom" is another spelling of the pass.
        return tier switch
        {
            Pass or "backroom" => Pass,
            "faces" or "faces-normal" => yearly ? FacesYearly : FacesMonthly,
            "faces-heavy" => yearly ? FacesHeavyYearly : FacesHeavyMonthly,
            FacesMonthly or FacesYearly or FacesHeavyMonthly or FacesHeavyYearly => tier,
            _ => null,
        };
    }

    /// <summary>Whether a product is one of the Faces subscriptions.</summary>
    public static bool IsFaces(string product) => product is
        FacesMonthly or FacesYearly or FacesHeavyMonthly or FacesHeavyYearly;

    /// <summary>Which plan a Faces product stands for, or null for anything that is not Faces.</summary>
    public static string? FacesPlanOf(string product) => product switch
    {
        FacesMonthly or FacesYearly => FacesPlans.Normal,
        FacesHeavyMonthly or FacesHeavyYearly => FacesPlans.Heavy,
        _ => null,
    };

    /// <summary>Whether a Faces product is the yearly price of its plan.</summary>
    public static bool IsYearly(string product) => product is FacesYearly or FacesHeavyYearly;

    /// <summary>What the app shows for a product.</summary>
    public static string DisplayName(string product) => product switch
    {
        Pass => "the pass",
        FacesMonthly => "IxreVia Faces Normal, monthly",
        FacesYearly => "IxreVia Faces Normal, yearly",
        FacesHeavyMonthly => "IxreVia Faces Heavy, monthly",
        FacesHeavyYearly => "IxreVia Faces Heavy, yearly",
        _ => product,
    };

    /// <summary>The four Faces products, for when the caller does not say which one.</summary>
    public static readonly string[] Faces =
    [
        FacesMonthly, FacesYearly, FacesHeavyMonthly, FacesHeavyYearly,
    ];
}

/// <summary>
/// The whole of what holding a pass does to a tier, in one mapping so that a duplicated
/// or a late event settles to the same tier.
/// </summary>
public static class PassRules
{
    /// <summary>The account's tier when its pass is the only thing holding one up.</summary>
    public static IxreVia.Contracts.Auth.UserTier TierFor(bool holdsAPass)
        => holdsAPass ? IxreVia.Contracts.Auth.UserTier.Backroom : IxreVia.Contracts.Auth.UserTier.Free;
}

/// <summary>
/// The limits of the Faces plans. Normal allows 25,000 a month and 3,000 a day; Heavy
/// allows 60,000 a month and 6,000 a day. Any plan that is not Heavy counts as Normal.
/// </summary>
public static class FacesPlans
{
    /// <summary>
    /// These are compared with ==, case-sensitively. Any other string, including "Heavy" or null,
    /// gets the Normal limits and name.
    /// </summary>
    public const string Normal = "normal";
    public const string Heavy = "heavy";

    /// <summary>The month's allowance, by plan.</summary>
    public static int FacesPerMonth(string plan) => plan == Heavy ? 60000 : 25000;

    /// <summary>The day's cap, by plan.</summary>
    public static int FacesPerDay(string plan) => plan == Heavy ? 6000 : 3000;

    public static string DisplayName(string plan) => plan == Heavy ? "Heavy" : "Normal";

    /// <summary>
    /// The end of the paid month that <paramref name="now"/> falls in, found by stepping
    /// back a month at a time from <paramref name="periodEnds"/> for as long as the month
    /// before still ends after <paramref name="now"/>.
    /// </summary>
    public static DateTimeOffset MonthEnds(DateTimeOffset periodEnds, DateTimeOffset now)
    {
        // Example: with periodEnds five days plus three months after now, it steps back three
        // times and returns now plus five days. A periodEnds already at or before now comes back
        // unchanged. One more than 24 months ahead stops after 24 steps, still in the future.
        var end = periodEnds;
        // Capped, so that corrupt data cannot turn one request into a long loop.
        for (var i = 0; i < 24 && end.AddMonths(-1) > now; end = end.AddMonths(-1), i++) { }
        // AddMonths clamps the day to the shorter month, and each step starts from the clamped
        // value. Stepping back from the 31st of March gives the 28th of February and then the 28th
        // of January.
        return end;
    }
}
