/*
 * Turns an ambition's kind and period into what the Ambitions screen shows: the tab it is filed
 * under, the periods it may be set for, the tag on the card, the one-line target and the line
 * naming where its figures come from. Each method is a pure switch over the enums and keeps no
 * state. `Tag` and `Sentence` label a `BySeason` deadline through `AmbitionSeasons.Label`, falling
 * back to the set season when `BySeason` is null. `Source` reads the counting start from
 * `AmbitionEvaluator.CareerStart` for trophy kinds judged by a season or over the career.
 */
namespace IxreVia.ViewModels.Ambitions;

/// <summary>Display labels and periods for <see cref="AmbitionKind"/>.</summary>
public static class AmbitionKinds
{
    /// <summary>Tallied from the career's start, over every club.</summary>
    public static bool CountsFromCareerStart(AmbitionKind kind) =>
        kind is AmbitionKind.Trophy or AmbitionKind.TrophyCount or AmbitionKind.Cabinet;

    /// <summary>The Ambitions screen files each kind under one of these tabs.</summary>
    public static AmbitionGroup GroupOf(AmbitionKind kind) => kind switch
    {
        AmbitionKind.Trophy or AmbitionKind.TrophyCount or AmbitionKind.Cabinet => AmbitionGroup.Trophies,
        AmbitionKind.LeagueFinish => AmbitionGroup.League,
        AmbitionKind.SigningsAtMost or AmbitionKind.PlayersOutAtLeast => AmbitionGroup.Squad,
        _ => AmbitionGroup.Money,
    };

    /// <summary>
    /// The periods a kind may be set for. The last arm covers `BalanceAbove` and any kind not named
    /// above. `AmbitionPeriod.WithinSeasons` is in no list; a trophy deadline counted in seasons is
    /// read from `Ambition.WithinSeasons` instead (see `Sentence`). `Trophy` is the only kind
    /// offered all four of the other periods, and `Cabinet` lists `Career` ahead of `BySeason`.
    /// </summary>
    public static IReadOnlyList<AmbitionPeriod> PeriodsFor(AmbitionKind kind) =>
        kind switch
        {
            AmbitionKind.Trophy => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason, AmbitionPeriod.BySeason, AmbitionPeriod.Career],
            AmbitionKind.TrophyCount => [AmbitionPeriod.ThisSeason, AmbitionPeriod.BySeason, AmbitionPeriod.Career],
            AmbitionKind.Cabinet => [AmbitionPeriod.Career, AmbitionPeriod.BySeason],
            AmbitionKind.LeagueFinish => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason],
            AmbitionKind.ReduceDebt => [AmbitionPeriod.ThisSeason, AmbitionPeriod.BySeason, AmbitionPeriod.Career],
            AmbitionKind.TransferBudget => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason],
            AmbitionKind.NetSpend => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason, AmbitionPeriod.Career],
            AmbitionKind.SigningsAtMost or AmbitionKind.PlayersOutAtLeast => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason],
            AmbitionKind.WageBill or AmbitionKind.WageBudget => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason],
            _ => [AmbitionPeriod.ThisSeason, AmbitionPeriod.EverySeason, AmbitionPeriod.Career],
        };

    /// <summary>
    /// Only the two per-season periods count as seasonal. `BySeason`, `Career` and `WithinSeasons`
    /// all return false.
    /// </summary>
    public static bool IsSeasonal(AmbitionPeriod period) =>
        period is AmbitionPeriod.ThisSeason or AmbitionPeriod.EverySeason;

    /// <summary>The period, as the tag on a card's top edge.</summary>
    public static string Tag(Ambition ambition) =>
        ambition.Period switch
        {
            AmbitionPeriod.ThisSeason => "THIS SEASON",
            AmbitionPeriod.EverySeason => "EVERY SEASON",
            AmbitionPeriod.BySeason => "BY " + AmbitionSeasons.Label(ambition.BySeason ?? ambition.SetSeason),
            _ => "CAREER",
        };

    /// <summary>The whole target in one line.</summary>
    public static string Sentence(Ambition ambition, string? cabinetName = null)
    {
        // The period as lower-case words, for the end of the sentence. `Career` and
        // `WithinSeasons` both fall to the last arm, "over the career". With `BySeason` null and
        // `SetSeason` 2024, a `BySeason` ambition reads "by " plus the label for 2024.
        var period = ambition.Period switch
        {
            AmbitionPeriod.ThisSeason => "this season",
            AmbitionPeriod.EverySeason => "every season",
            AmbitionPeriod.BySeason => "by " + AmbitionSeasons.Label(ambition.BySeason ?? ambition.SetSeason),
            _ => "over the career",
        };
        // Counts are formatted with the current culture's group separators and no decimals, so
        // 1500 reads "1,500" under an English culture. Money amounts are formatted through
        // `AmbitionSeasons.Money` instead.
        var number = ambition.Value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        // Both a null and an empty competition name read as "the trophy".
        var what = ambition.CompetitionName is { Length: > 0 } name ? name : "the trophy";

        // Arms are tried in order and the first match wins. A `Trophy` with `WithinSeasons` set
        // ignores both period and value: with 1 it reads "Win the Cup within 1 season". Otherwise
        // a value of 3 with `EverySeason` and the name "League Cup" gives "Win the League Cup 3
        // times every season". `TrophyCount` with no competition counts trophies of any kind, so a
        // value of 1 reads "Win 1 trophy this season". A `LeagueFinish` value of 1 reads as
        // winning the league. For `ReduceDebt` and `NetSpend`, zero or less switches to "Clear the
        // club's debt" and "Spend nothing net" respectively. `SigningsAtMost` at zero reads "Sign
        // no one". The last arm covers `BalanceAbove` and any kind not named.
        return ambition.Kind switch
        {
            AmbitionKind.Trophy when ambition.WithinSeasons is { } within =>
                $"Win the {what} within {within} {(within == 1 ? "season" : "seasons")}",
            AmbitionKind.Trophy when ambition.Value > 1 => $"Win the {what} {number} times {period}",
            AmbitionKind.Trophy => "Win the " + what + " " + period,
            AmbitionKind.TrophyCount when ambition.CompetitionId is not null =>
                ambition.Value == 1 ? "Win the " + what + " " + period : $"Win the {what} {number} times {period}",
            AmbitionKind.TrophyCount => $"Win {number} {(ambition.Value == 1 ? "trophy" : "trophies")} {period}",
            AmbitionKind.Cabinet => $"Complete {number} {(ambition.Value == 1 ? "leg" : "legs")} of {cabinetName ?? "the cabinet challenge"} {period}",
            AmbitionKind.LeagueFinish => ambition.Value == 1 ? "Win the league " + period : "Finish in the top " + number + " of the league " + period,
            AmbitionKind.ReduceDebt => ambition.Value <= 0 ? "Clear the club's debt " + period : "Reduce the club's debt by " + AmbitionSeasons.Money(ambition.Value) + " " + period,
            AmbitionKind.TransferBudget => "Stay within the transfer budget " + period,
            AmbitionKind.NetSpend => ambition.Value <= 0 ? "Spend nothing net on transfers " + period : "Keep net transfer spend to " + AmbitionSeasons.Money(ambition.Value) + " " + period,
            AmbitionKind.SigningsAtMost => ambition.Value == 0 ? "Sign no one " + period : $"Sign no more than {number} {(ambition.Value == 1 ? "player" : "players")} {period}",
            AmbitionKind.PlayersOutAtLeast => $"Move at least {number} {(ambition.Value == 1 ? "player" : "players")} on {period}",
            AmbitionKind.WageBill => "Keep the wage bill to " + AmbitionSeasons.Money(ambition.Value) + " a week " + period,
            AmbitionKind.WageBudget => "Stay within the wage budget " + period,
            _ => "Keep the club's balance at or above " + AmbitionSeasons.Money(ambition.Value) + " " + period,
        };
    }

    /// <summary>Where a kind's fact comes from - the page's explanatory line under the sentence.</summary>
    public static string Source(Ambition ambition, AmbitionFacts facts) =>
        ambition.Kind switch
        {
            AmbitionKind.Trophy or AmbitionKind.TrophyCount when ambition.Period is AmbitionPeriod.BySeason or AmbitionPeriod.Career =>
                "Your trophy list as manager · counted from " + AmbitionSeasons.Label(AmbitionEvaluator.CareerStart(ambition, facts)),
            AmbitionKind.Trophy or AmbitionKind.TrophyCount =>
                "Your trophy list as manager, at every club · competition status from your save",
            AmbitionKind.Cabinet =>
                "The challenge chosen in the Trophy Cabinet",
            AmbitionKind.LeagueFinish =>
                "League table in your save · judged on the final table",
            AmbitionKind.ReduceDebt =>
                "Club balance in your save, against the balance when you set it · a takeover changes this figure",
            AmbitionKind.TransferBudget =>
                "The transfer budget left on FM's Finances screen, noted each time you save",
            AmbitionKind.NetSpend =>
                "Permanent deals in your save's transfer history · fees agreed, paid minus received",
            AmbitionKind.SigningsAtMost or AmbitionKind.PlayersOutAtLeast =>
                "Permanent deals in your save's transfer history, free moves included · loans are not counted",
            AmbitionKind.WageBill =>
                "Wages of every player under contract to the club, out on loan included, noted each time you save",
            AmbitionKind.WageBudget =>
                "Players' wages against the board's weekly wage budget in your save · staff wages are not counted",
            _ =>
                "Club balance in your save, noted each time you save",
        };
}
