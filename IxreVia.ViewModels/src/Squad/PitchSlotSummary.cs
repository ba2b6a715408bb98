/*
 * Builds the display summary for one squad slot on the pitch in a given scoring phase. For ranks
 * the slot's current players by effective ability and compares the best rated one with the
 * league's top player for that position. It also finds the earliest upcoming contract expiry that
 * has positive urgency. The record's computed properties then derive dots, arrows and text from
 * these stored values. Figure and Gap format numbers through the FigureFormat, and Gap gives only
 * the direction when ability figures are hidden.
 */
using System.Globalization;
using IxreVia.Contracts;
using IxreVia.ViewModels.Contracts;

namespace IxreVia.ViewModels.Squad;

public record PitchSlotSummary(string Key, double Left, double Top, int Covered,
    int? Ours, int? LeagueBest)
{
    public SquadSlot? Source { get; init; }

    public string PositionKey { get; init; } = string.Empty;

    public FigureFormat Figures { get; init; } = FigureFormat.Full;

    /// <summary>
    /// Two or more covered players fill both dots and one fills the first. Zero or a negative count
    /// shows both empty.
    /// </summary>
    public string Dots => Covered >= 2 ? "●●" : Covered == 1 ? "●○" : "○○";

    public int ContractUrgency { get; init; }

    public string ContractText { get; init; } = string.Empty;

    public bool HasClock => ContractUrgency > 0;

    public int? Projected { get; init; }

    public int ScaleMin { get; init; }

    public int ScaleMax { get; init; } = 200;

    public bool ShowsBar => Figures.ShowsAbility;

    /// <summary>
    /// Up to five below the league best counts as close. With LeagueBest 82, an Ours of 78 is Close
    /// and 76 is Behind. A missing value on either side gives Unknown.
    /// </summary>
    public SlotGap OursGap => (Ours, LeagueBest) is (int o, int top)
        ? o >= top ? SlotGap.Ahead : o >= top - 5 ? SlotGap.Close : SlotGap.Behind
        : SlotGap.Unknown;

    /// <summary>
    /// Close and Behind both show the down arrow, so only Ahead points up.
    /// </summary>
    public string Arrow => OursGap is SlotGap.Unknown ? string.Empty : OursGap is SlotGap.Ahead ? "▲" : "▼";

    public string Title { get; init; } = string.Empty;

    public IReadOnlyList<string> Players { get; init; } = Array.Empty<string>();

    public string OursName { get; init; } = string.Empty;

    public string LeagueBestName { get; init; } = string.Empty;

    public string RankText { get; init; } = string.Empty;

    public int? Planned { get; init; }

    public string PlannedName { get; init; } = string.Empty;

    public string ProjectedName { get; init; } = string.Empty;

    public bool ProjectionOn { get; init; }

    public string CoverageText => Covered switch
    {
        >= 2 => "2 of 2 covered",
        1 => "1 of 2 covered",
        _ => "Nobody in the slot",
    };

    public string PlayersText => Players.Count > 0 ? string.Join(", ", Players) : "No one in the Now rows";

    public string Figure(int? value)
    {
        string text = Figures.EffectiveCa(value, PositionKey);
        return text is { Length: > 0 } ? text : "–";
    }

    public string Gap(int? value)
    {
        // Returns empty when either value is missing.
        if (value is not int v || LeagueBest is not int best)
            return string.Empty;
        // With ability hidden only the direction is reported, and equal values read as ahead.
        if (!Figures.ShowsAbility)
            return v < best ? "behind the league's best" : "ahead of the league's best";
        int diff = v - best;
        return diff > 0 ? $"{diff} ahead of the league's best"
             : diff == 0 ? "level with the league's best"
             : $"{-diff} behind the league's best";
    }

    public static PitchSlotSummary For(
        SquadSlot slot,
        ScoringPhase phase,
        FigureFormat figures,
        SquadCaBar? bar,
        bool project,
        DateOnly? today)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(figures);

        (double left, double top) = slot.GeometryFor(phase);
        SquadPositionOption position = slot.PositionFor(phase);

        // Entries without a player are dropped. Sorting descending puts null ratings after every
        // numbered one, so the first non-null item below is the highest rating.
        List<(string Name, int?)> priced = slot.NowEntries
            .Where(e => e.Player is not null)
            .Select(e => (e.Player!.Name, SquadScoring.EffectiveCa(e.Player.Perspective(isFuture: false), position)))
            .OrderByDescending(p => p.Item2)
            .ToList();

        // A null spread leaves LeagueBest, LeagueBestName and RankText without values. Without
        // today, expiring stays default, so urgency is zero and the contract text is empty.
        // Otherwise the earliest expiry on or after today with urgency above zero is chosen.
        SquadLeagueSpread? spread = slot.LeagueSpreadFor(phase);
        (string Name, DateOnly At, int Urgency) expiring = today is { } t
            ? slot.NowEntries
                .Where(e => e.Player is not null)
                .Select(e => (e.Player!.Name, ContractTimeline.Date(e.Player.Row.ContractExpiryDate)))
                .Where(x => x.Item2 is { } at && at >= t)
                .OrderBy(x => x.Item2)
                .Select(x => (x.Name, x.Item2!.Value, ContractTimeline.Urgency(x.Item2.Value, t)))
                .FirstOrDefault(x => x.Item3 > 0)
            : default;

        // Covered counts every priced player, including unrated ones. Ours and OursName come from
        // the first rated entry.
        PitchSlotSummary summary = new(
            slot.Label, left, top, priced.Count, priced.FirstOrDefault(p => p.Item2 is not null).Item2, spread?.Top.EffectiveCa)
        {
            PositionKey = position.Key,
            Figures = figures,
            Projected = bar?.Projected,
            ScaleMin = bar?.Min ?? 0,
            ScaleMax = bar?.Max ?? 200,
            Title = slot.RoleTitleFor(phase),
            Players = priced.Select(p => p.Item1).ToList(),
            OursName = priced.FirstOrDefault(p => p.Item2 is not null).Item1,
            LeagueBestName = spread is null ? null! : $"{spread.Top.PlayerName} · {spread.Top.ClubName}",
            RankText = spread is { OurRank: { } rank }
                ? $"{Ordinal(rank)} of {spread.Clubs.Count} in {spread.LeagueName}"
                : null!,
            Planned = bar?.Planned,
            PlannedName = bar?.PlannedName!,
            ProjectedName = bar?.ProjectedName!,
            ProjectionOn = project,
            ContractUrgency = expiring.Item3,
            ContractText = expiring.Name is not null
                ? $"{expiring.Name}'s contract ends {expiring.At.ToString("d MMM yyyy", CultureInfo.CurrentCulture)}"
                : string.Empty,
        };
        return summary;
    }

    private static string Ordinal(int n)
    {
        // The teens take "th" before the last-digit rule applies: 11 gives 11th, 112 gives 112th
        // and 22 gives 22nd.
        string suffix = n % 100 is 11 or 12 or 13
            ? "th"
            : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return n + suffix;
    }
}
