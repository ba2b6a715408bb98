using System.Globalization;
using System.Linq;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// What the targets on the board will cost now, against what the club can pay — in the same
/// currency as the asking prices on the rows, so the two are comparable where the data allows.
/// </summary>
/// <remarks>
/// This is a running total over the board as it stands, so it shows the over-budget a saved view
/// could not: an across-the-squad view has eleven places and can look to be inside a budget that
/// the eleven players, named side by side, are a long way over.
/// </remarks>
// The counts travel with the cost so text can read its own summary from the number the card
// fills with, instead of the page naming it all again outside the view.
public sealed partial record SquadTransferSpend(
    long CostGbp,
    long? BudgetGbp,
    int Targets,
    int NotForSale,
    int Unpriced,
    int FutureSeason = 0)
{
    /// <summary>
    /// None stands for an empty board with no budget read.
    /// </summary>
    public static SquadTransferSpend None { get; } = new(0, null, 0, 0, 0);

    /// <summary>
    /// Every decided name on the board, not only the ones with a price: those are the ones a
    /// label needs a line for, and the ones it can be picked from.
    /// </summary>
    public static SquadTransferSpend From(IEnumerable<SquadSlot> slots, long? budgetGbp)
    {
        var byPlayer = slots.SelectMany(s => s.TargetEntries)
            .Where(e => e.Player is not null)
            .GroupBy(e => e.Player!.UniqueId)
            .ToList();
        // A player goes to the later window only when every place they hold is future-season. One
        // place in this window is enough to make them a target, and grouping by UniqueId counts a
        // name held in several slots once.
        var decided = byPlayer.Where(g => g.All(e => e.IsFutureSeason)).Select(g => g.First().Player!).ToList();
        // A decided name whose only place is at the other level belongs to the window where the
        // club goes for it, so it costs nothing in this one — like a loanee already at the club,
        // but for want of a price rather than a debt, so the line says so.
        var slotOf = new Dictionary<long, string>();
        // TryAdd keeps the first slot in board order, so a name on several slots shows the
        // earliest one's label.
        foreach (var slot in slots)
            foreach (var entry in slot.TargetEntries.Where(e => e.Player is not null))
                slotOf.TryAdd(entry.Player!.UniqueId, slot.Label);
        var futureSeason = decided.Count;
        // A target reads as youth only when all of its places are youth places. A mix of youth and
        // first-team places is treated as first-team.
        var targets = byPlayer.Where(g => g.Any(e => !e.IsFutureSeason))
            .Select(g => (Player: g.First().Player!, Youth: g.All(e => e.IsYouthTarget)))
            .ToList();
        long cost = 0;
        long youthCost = 0;
        var noPrice = 0;
        var unpriced = 0;
        var youthTargets = 0;
        foreach (var (player, youth) in targets)
        {
            // A youth target's price is added to youthCost here and to cost below, because nothing
            // skips ahead. So CostGbp includes the youth tail, and NowCostGbp subtracts it back
            // out. For example, 30m now plus 10m youth gives CostGbp 40m, YouthCostGbp 10m and
            // NowCostGbp 30m.
            if (youth)
            {
                youthTargets++;
                if (player.Row.AskingPriceGbp is { } youthPrice && !LikelyPriceColumns.IsNotForSale(youthPrice))
                    youthCost += youthPrice;
            }

            // A youth target with no price or a not-for-sale price lands in these counts as well,
            // so the notes cover both sides.
            if (player.Row.AskingPriceGbp is not { } price) { noPrice++; continue; }
            if (LikelyPriceColumns.IsNotForSale(price)) { unpriced++; continue; }
            cost += price;
        }

        // The local `unpriced` counts not-for-sale prices and fills NotForSale, while `noPrice`
        // fills Unpriced. Lines are ordered with today's targets before youth, counted before
        // later-window names, and the dearest first, where a missing CountedGbp sorts as -1 so it
        // falls last.
        return new SquadTransferSpend(cost, budgetGbp, targets.Count, unpriced, noPrice, futureSeason)
        {
            YouthCostGbp = youthCost,
            YouthTargets = youthTargets,
            BreakdownText = Breakdown(targets, decided),
            Lines = targets.Select(t => SquadTargetLine.From(t.Player, t.Youth))
                .Concat(decided.Select(p => SquadTargetLine.From(p, byPlayer
                        .First(g => g.Key == p.UniqueId).All(e => e.IsYouthTarget), Later: true)))
                .Select(l => l with { Slot = slotOf.GetValueOrDefault(l.UniqueId, string.Empty) })
                .OrderBy(l => l.IsYouth)
                .ThenBy(l => l.IsLater)
                .ThenByDescending(l => l.CountedGbp ?? -1)
                .ToList()
        };
    }

    /// <summary>
    /// One line per name on the board: today's targets first, then the youth tail, each with the
    /// later-window names after the counted ones and the dearest first.
    /// </summary>
    public IReadOnlyList<SquadTargetLine> Lines { get; init; } = [];

    /// <summary>True when there is a today side and a youth side to read a split from.</summary>
    public bool IsMixed => Lines.Any(l => l.IsYouth) && Lines.Any(l => !l.IsYouth);

    private static string Breakdown(
        IReadOnlyList<(SquadPlannerPlayer Player, bool Youth)> targets, IReadOnlyList<SquadPlannerPlayer> later)
    {
        var lines = new List<string>();
        void Section(string title, IEnumerable<SquadPlannerPlayer> players)
        {
            var priced = players.Where(p => p.Row.AskingPriceGbp is { } g && !LikelyPriceColumns.IsNotForSale(g))
                .OrderByDescending(p => p.Row.AskingPriceGbp).ToList();
            // A section with no priced name is left out entirely, title included.
            if (priced.Count == 0) return;
            // Indented, to clear the summary's left edge: it starts its own lines with a rank or nothing.
            if (lines.Count > 0) lines.Add(string.Empty);
            lines.Add(title + " (" + SquadFormat.Money(priced.Sum(p => p.Row.AskingPriceGbp!.Value)) + ")");
            lines.AddRange(priced.Select(p => "  " + p.Row.Name + "  " + SquadFormat.Money(p.Row.AskingPriceGbp!.Value)));
        }

        Section("Now targets", targets.Where(t => !t.Youth).Select(t => t.Player));
        Section("Youth targets", targets.Where(t => t.Youth).Select(t => t.Player));
        // Youth and first-team targets share this list, and the later-window names follow them.
        var uncounted = targets.Select(t => t.Player)
            .Where(p => p.Row.AskingPriceGbp is not { } g || LikelyPriceColumns.IsNotForSale(g))
            .Select(p => "  " + p.Row.Name + "  " + (p.Row.AskingPriceGbp is null ? "no asking price" : "not for sale"))
            .Concat(later.Select(p => "  " + p.Row.Name + "  a later window"))
            .ToList();
        if (uncounted.Count > 0)
        {
            if (lines.Count > 0) lines.Add(string.Empty);
            lines.Add("Not counted");
            lines.AddRange(uncounted);
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Every row the cost reads from, one line each, and the names it leaves out.</summary>
    public string BreakdownText { get; init; } = string.Empty;

    /// <summary>The asking prices of the youth targets alone, so the total reads as now and the youth tail apart.</summary>
    public long YouthCostGbp { get; init; }

    /// <summary>How many of the counted targets stand in for a youth place, so the count reads apart.</summary>
    public int YouthTargets { get; init; }

    /// <summary>Today's targets' fee, without the youth tail.</summary>
    public long NowCostGbp => CostGbp - YouthCostGbp;

    /// <summary>Today's counted targets, without the youth tail that stands in for a youth place.</summary>
    public int NowTargets => Targets - YouthTargets;

    // The two share one track measured against the same budget mark as FillPercent, so the
    // leading share ends where the combined bar does and the youth share is the difference.
    public double NowFillPercent => CostGbp == 0 ? 0d : FillPercent * NowCostGbp / CostGbp;
    /// <summary>
    /// With budget 100m, cost 80m and 20m of it youth, FillPercent is 80, the now share is 60 and
    /// the youth share is 20. The two shares always sum to FillPercent.
    /// </summary>
    public double YouthFillPercent => FillPercent - NowFillPercent;

    public string NowText =>
        $"Now targets {SquadFormat.Money(NowCostGbp)} · {NowTargets} player{(NowTargets == 1 ? "" : "s")}";

    public string YouthText =>
        $"Youth targets {SquadFormat.Money(YouthCostGbp)} · {YouthTargets} player{(YouthTargets == 1 ? "" : "s")}";

    /// <summary>False only with no target at all: an empty board is not a book to read yet.
    /// A marked future-season place counts as a step or two away, not away: saying a book is
    /// not to read because every name on it comes at a later date is not what the count means.</summary>
    public bool HasTargets => Targets + FutureSeason > 0;

    /// <summary>
    /// IsOver is never true without a budget to compare against.
    /// </summary>
    public bool IsOver => BudgetGbp is { } b && CostGbp > b;

    /// <summary>Whether the save gave a transfer budget.</summary>
    public bool HasBudget => BudgetGbp is not null;

    /// <summary>Of the budget, in percent, past 100 when over it. No budget to read puts nothing
    /// of it here, not an error: the money can still be read, only the share of it cannot be worked out.</summary>
    public double Percent => BudgetGbp is { } b && b > 0 ? CostGbp * 100d / b : 0d;

    /// <summary>How far along the band the asking prices alone reach, 0 to 100, against a scale
    /// that always reaches the budget mark: whichever of the two is larger, so the budget stays
    /// visible and is where the bar ends when the prices fall short of it, and the prices are
    /// where the bar ends, at a full 100%, when they go past it. With no budget to read there is
    /// nothing to scale against and the band stays empty.</summary>
    public double FillPercent => Scale == 0 || BudgetGbp is null ? 0d : CostGbp * 100d / Scale;

    /// <summary>Where the budget mark sits along that same band, 0 to 100.</summary>
    public double BudgetMarkPercent => Scale == 0 || BudgetGbp is not { } b
        ? 100d
        : Math.Max(0d, b * 100d / Scale);

    /// <summary>
    /// The band is scaled to whichever is larger, the cost or the budget. With cost 120m and budget
    /// 100m the scale is 120m, so FillPercent is 100 and the mark sits at about 83.3. With cost 80m
    /// and the same budget the fill is 80 and the mark is 100.
    /// </summary>
    private double Scale => Math.Max(CostGbp, BudgetGbp ?? 0);

    /// <summary>The club's budget, or an em dash when there is none to read.</summary>
    public string BudgetText => BudgetGbp is { } b ? SquadFormat.Money(b) : "—";

    public string SummaryText => BudgetGbp is not { } b
        ? $"{SquadFormat.Money(CostGbp)} on {Targets} target{(Targets == 1 ? "" : "s")}"
        : $"{SquadFormat.Money(CostGbp)} of {SquadFormat.Money(b)}"
          + (b <= 0 ? string.Empty :
              $" · {Percent.ToString("0", CultureInfo.InvariantCulture)}%");

    public string RemainderText => BudgetGbp is not { } b
        ? "Budget not read from this save"
        : CostGbp > b
            ? $"{SquadFormat.Money(CostGbp - b)} over"
            : $"{SquadFormat.Money(b - CostGbp)} left";

    /// <summary>Everything that kept a price out, so the total data is never read as all of it.</summary>
    public string NoteText
    {
        get
        {
            var counts = new List<string>(3);
            if (NotForSale > 0) counts.Add($"{NotForSale} not for sale");
            if (Unpriced > 0) counts.Add($"{Unpriced} with no asking price");
            if (FutureSeason > 0) counts.Add($"{FutureSeason} marked for a future season");
            var note = counts.Count == 0 ? string.Empty : "Not counted: " + string.Join(", ", counts) + ".";
            var budget = HasBudget ? string.Empty :
                "Your club's transfer budget is read from the save when it is imported; import the save again if it was imported before this was added.";
            return string.Join(" ", new[] { note, budget }.Where(s => s.Length > 0));
        }
    }
}
