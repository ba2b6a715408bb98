using IxreVia.Contracts.Squad;


namespace IxreVia.ViewModels.Ambitions;

/// <summary>The inputs one save-day's ribbon is built from.</summary>
public sealed record AmbitionFacts(
    DateOnly Today,
    IReadOnlyList<ManagerTrophyDto> Trophies,
    CabinetTally Cabinet,
    AmbitionLeague League,
    IReadOnlyList<CompetitionRun> Runs,
    long? Balance,
    IReadOnlyList<AmbitionCheckpoint> Checkpoints,
    int? CareerStartSeason,
    long? TransferBudget = null,
    IReadOnlyList<ClubMoveDto>? Moves = null,
    long? WageBill = null,
    long? WageBudget = null)
{
    /// <summary>The season, derived — the ribbon runs on the save date, not DateTime.Now.</summary>
    public int Season => AmbitionSeasons.Of(Today);
}

/// <summary>FM's season accounting, in one place.
///
/// <para>A season runs 1 July to 30 June and is labelled by the year it starts:
/// <c>2027-06-15</c> is still <c>2026/27</c>.</para>
///
/// <para>And none of it uses <c>DateTime.Now</c>: the caller passes the date in.</para></summary>
public static class AmbitionSeasons
{
    public static int Of(DateOnly date) => date.Month >= 7 ? date.Year : date.Year - 1;

    public static DateOnly Start(int season) => new(season, 7, 1);
    public static DateOnly End(int season) => new(season + 1, 6, 30);
    /// <summary>
    /// The modulo and two-digit padding turn 2008 into 2008/09 and 2099 into 2099/00.
    /// </summary>
    public static string Label(int season) => $"{season}/{(season + 1) % 100:00}";

    /// <summary>How far through its season the date is, 0–1.</summary>
    public static double Elapsed(DateOnly date)
    {
        var season = Of(date);
        var start = Start(season).DayNumber;
        // The whole season, not through today.
        var span = End(season).DayNumber - start + 1;
        // The +1 counts the date itself as a day gone: 1 July gives 1/365, and 30 June gives
        // exactly 1.
        return Math.Clamp((date.DayNumber - start + 1) / (double)span, 0d, 1d);
    }

    /// <summary>The ordinal suffix. 11th, 12th and 13th break the 1/2/3 rule.</summary>
    public static string Ordinal(int n)
    {
        var suffix = n % 100 is 11 or 12 or 13
            ? "th"
            : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return $"{n}{suffix}";
    }

    /// <summary>£120000000 → £120M. Unspaced — the ribbon says £200k and £15.5M,
    /// not £200 k and £15.5 M.</summary>
    public static string Money(long pounds)
    {
        // The sign sits before the pound symbol: −£3M.
        var sign = pounds < 0 ? "−" : string.Empty;
        // Widening to double before Math.Abs avoids the overflow that Math.Abs throws on
        // long.MinValue.
        var m = Math.Abs((double)pounds);
        // One decimal only between £1M and £100M, and dropped when zero: 15_500_000 → £15.5M,
        // 2_000_000 → £2M.
        var text = m >= 100_000_000 ? $"{m / 1_000_000:0}M"
            : m >= 1_000_000 ? $"{m / 1_000_000:0.#}M"
            : m >= 1_000 ? $"{m / 1_000:0}k"
            : $"{m:0}";
        return $"{sign}£{text}";
    }
}
