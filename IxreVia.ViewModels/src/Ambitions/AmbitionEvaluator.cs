using IxreVia.Contracts.Squad;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>
/// Reads every kind of ambition the same way: a <c>Met</c>/<c>Missed</c>/<c>OnTrack</c>
/// state, an <c>AtRisk</c> when the period is nearly spent and the target still is not
/// there, and <c>CantTell</c> when the save has nothing to read from.
///
/// Each kind reads its own figure, but the <em>period</em> is read the same way in all
/// of them, here: the seasons the ambition is about ("this season", "every season",
/// "by 20XX") against the latest season this career's saves have been read for.
/// A closed season is read from its <em>last</em> checkpoint; the open one from the
/// current read.
/// </summary>
public static class AmbitionEvaluator
{
    /// <summary>The share of the period used up before a margin read as safe reads as at risk.</summary>
    public const double RiskShare = 0.85;

    /// <summary>Evaluates the ambition against this career's latest read.</summary>
    public static AmbitionVerdict Evaluate(Ambition ambition, AmbitionFacts facts)
        => Evaluate(ambition, facts, Window(ambition, facts, facts.Season));

    /// <summary>Evaluates it for one season, if that season is one the ambition is about.</summary>
    /// <returns><c>null</c> for a season the ambition has no figure in.</returns>
    public static AmbitionVerdict? EvaluateSeason(Ambition ambition, AmbitionFacts facts, int season)
    {
        // Every-season covers the set season and all after it. By-season has a figure only in its
        // end season. Any other period has none here.
        var inIt = ambition.Period switch
        {
            AmbitionPeriod.ThisSeason  => ambition.SetSeason == season,
            AmbitionPeriod.EverySeason => ambition.SetSeason <= season,
            AmbitionPeriod.BySeason    => ambition.BySeason == season,
            _                          => false,
        };
        return inIt ? Evaluate(ambition, facts, Window(ambition, facts, season)) : null;
    }

    /// <summary>When the careers were first read, for a period that starts at them.</summary>
    internal static int CareerStart(Ambition ambition, AmbitionFacts facts)
    {
        // The earlier of the career start and the set season. With no career start read, the
        // earliest trophy season can pull it back: set in season 10 with a trophy in season 8
        // gives 8.
        var start = Math.Min(facts.CareerStartSeason ?? ambition.SetSeason, ambition.SetSeason);
        if (facts.CareerStartSeason is null && facts.Trophies.Count > 0)
            start = Math.Min(start, facts.Trophies.Min(t => t.Season));
        return start;
    }

    /// <summary>The seasons an ambition is about, against <paramref name="season"/> being "now".</summary>
    internal static Span Window(Ambition ambition, AmbitionFacts facts, int season)
    {
        var from = facts.Season;
        var careerStart = CareerStart(ambition, facts);
        var (start, end) = ambition.Period switch
        {
            AmbitionPeriod.ThisSeason  => (ambition.SetSeason, ambition.SetSeason),
            AmbitionPeriod.EverySeason => (season, season),
            AmbitionPeriod.BySeason    => (
                AmbitionKinds.CountsFromCareerStart(ambition.Kind) ? careerStart : ambition.SetSeason,
                ambition.BySeason ?? ambition.SetSeason),
            _ => (
                AmbitionKinds.CountsFromCareerStart(ambition.Kind) ? careerStart : ambition.SetSeason,
                (int?)null),
        };
        // Closed only once the latest read season is past the end, so a period with no end is
        // never closed. Current is always the latest read season, not the season asked about, so
        // an every-season window for that latest season stays open.
        return new Span(start, end, IsClosed: end is { } to && from > to, Current: from);
    }

    /// <summary>
    /// A kind with no case here reads as cannot tell rather than throwing.
    /// </summary>
    private static AmbitionVerdict Evaluate(Ambition ambition, AmbitionFacts facts, Span span) => ambition.Kind switch
    {
        AmbitionKind.Trophy         => Trophy(ambition, facts, span),
        AmbitionKind.TrophyCount    => TrophyCount(ambition, facts, span),
        AmbitionKind.Cabinet        => Cabinet(ambition, facts, span),
        AmbitionKind.LeagueFinish   => League(ambition, facts, span),
        AmbitionKind.ReduceDebt     => Debt(ambition, facts, span),
        AmbitionKind.BalanceAbove   => Balance(ambition, facts, span),
        AmbitionKind.TransferBudget => TransferBudget(ambition, facts, span),
        AmbitionKind.NetSpend        => NetSpend(ambition, facts, span),
        AmbitionKind.SigningsAtMost  => Signings(ambition, facts, span),
        AmbitionKind.PlayersOutAtLeast => PlayersOut(ambition, facts, span),
        AmbitionKind.WageBill        => WageBill(ambition, facts, span),
        AmbitionKind.WageBudget      => WageBudget(facts, span),
        _                             => new AmbitionVerdict(AmbitionState.CantTell, "–", string.Empty, 0d, "Not a kind this app knows."),
    };

    // --- Trophies won --------------------------------------------------------

    /// <summary>The wins the ambition is counting, over its span of seasons.</summary>
    private static int Wins(AmbitionFacts facts, Span span, long? competitionId)
        => facts.Trophies.Count(t =>
            (competitionId is null || t.CompetitionId == competitionId) &&
            t.Season >= span.From && (span.To is not { } beyond || t.Season <= beyond));

    private static AmbitionVerdict Trophy(Ambition ambition, AmbitionFacts facts, Span span)
    {
        // A Value under 1 counts as 1.
        var needed = (int)Math.Max(1, ambition.Value);
        var won = Wins(facts, span, ambition.CompetitionId);
        var run = facts.Runs.FirstOrDefault(r => r.CompetitionId == ambition.CompetitionId);
        var share = Math.Clamp((double)won / needed, 0d, 1d);

        if (won >= needed)
        {
            // The latest date among the counted wins. Undated wins drop out, and with none dated
            // the label reads just "won".
            var when = facts.Trophies
                .Where(t => t.CompetitionId == ambition.CompetitionId && t.Season >= span.From
                            && (span.To is not { } beyond || t.Season <= beyond))
                .Select(t => t.WonOn)
                .Where(d => d is not null)
                .DefaultIfEmpty()
                .Max();
            // The month name follows the current culture.
            var date = when is { } day ? "won " + day.ToString("d MMM yyyy") : "won";
            return needed == 1
                ? new AmbitionVerdict(AmbitionState.Met, "Won", date, 1d, date)
                : new AmbitionVerdict(AmbitionState.Met, Count(won), "of " + Count(needed) + " · " + date, 1d, date);
        }

        var figure = needed == 1 ? "Not won" : Count(won);
        var of = needed == 1 ? string.Empty : "of " + Count(needed);

        // A closed period with too few wins is missed, whatever the runs say.
        if (span.IsClosed)
            return new AmbitionVerdict(AmbitionState.Missed, figure, of, share, PeriodEnded(span));

        // The run counts only once the period has started. A run in a season before it says
        // nothing about the target.
        if (span.Current >= span.From && run is not null)
        {
            // Still in the competition. A single trophy shows as halfway, since it is neither won
            // nor lost yet.
            if (run.IsAlive)
            {
                var reads = "still in · " + run.Status;
                return new AmbitionVerdict(
                    AmbitionState.OnTrack,
                    needed == 1 ? run.Status : figure,
                    needed == 1 ? "still in" : of + " · " + reads,
                    needed == 1 ? 0.5 : share,
                    reads);
            }

            // Knocked out in the last season of the period means no more wins can come from this
            // competition. So it reads missed before the season is closed.
            if (span.IsFinalSeason && needed - won >= 1)
                return new AmbitionVerdict(
                    AmbitionState.Missed,
                    needed == 1 ? "Out" : figure,
                    needed == 1 ? run.Status : of + " · out this season",
                    share,
                    "Out this season · " + run.Status);
        }

        // Still to win. The total is there whenever the ambition asks for more than
        // one: "Still to win" over a "0 of 2" reads as zero to win, which it is not.
        if (span.IsFinalSeason && run is null)
            return new AmbitionVerdict(AmbitionState.AtRisk, figure, Join(of, "not in it so far this season"), share, "Not in it so far this season");

        // Empty when the period has no end, so the detail falls back to "Still to win".
        var left = SeasonsLeft(span);
        return new AmbitionVerdict(AmbitionState.OnTrack, figure, Join(of, left), share,
            left.Length > 0 ? left : "Still to win");
    }

    /// <summary>
    /// <c>TrophyCount</c>. Counts <c>CompetitionId</c> when there is one — league titles,
    /// or a cup's wins — and every trophy otherwise. The wording of what it counts
    /// follows, because "Won 2 trophies" reads as wrong when it meant league titles.
    /// </summary>
    private static AmbitionVerdict TrophyCount(Ambition ambition, AmbitionFacts facts, Span span)
    {
        var needed = (int)Math.Max(1, ambition.Value);
        var done = Wins(facts, span, ambition.CompetitionId);
        var unit = ambition.CompetitionId is null ? "trophies" : "wins";
        return CountVerdict(done, needed, span, unit);
    }

    // --- The Trophy Cabinet --------------------------------------------------

    private static AmbitionVerdict Cabinet(Ambition ambition, AmbitionFacts facts, Span span)
    {
        var cabinet = facts.Cabinet;
        if (cabinet is null)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", string.Empty, 0d, "The Trophy Cabinet could not be read.");

        // Zero legs must stop here. Otherwise the clamp below would get a maximum of 0 under a
        // minimum of 1, and Math.Clamp throws when the minimum exceeds the maximum.
        if (cabinet.IsCustom || cabinet.Legs == 0)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "a Custom board has no legs", 0d,
                "Pick Pentagon or Glory Hunter in the Trophy Cabinet.");

        // The target never exceeds the board: asking for 7 on a 5-leg board reads as 5.
        var needed = (int)Math.Clamp(ambition.Value, 1L, cabinet.Legs);

        var verdict = CountVerdict(cabinet.Done, needed, span, "legs");
        // The board's name follows the total, so the legs read as that board's.
        return verdict with { Of = verdict.Of + " · " + cabinet.Name };
    }

    /// <summary>
    /// The verdict a count toward a number reads from: met, missed when the period has
    /// been read past, on track otherwise, with the seasons left said only where the
    /// period has an end. Shared by the cabinet and the record count, which are counts
    /// all the same.
    /// </summary>
    private static AmbitionVerdict CountVerdict(int done, int needed, Span span, string unit)
    {
        var share = Math.Clamp((double)done / needed, 0d, 1d);
        var of = "of " + Count(needed);

        if (done >= needed)
            return new AmbitionVerdict(AmbitionState.Met, Count(done), of, 1d, Count(needed) + " " + unit + " reached");

        if (span.IsClosed)
            return new AmbitionVerdict(AmbitionState.Missed, Count(done), of, share, PeriodEnded(span));

        return new AmbitionVerdict(
            AmbitionState.OnTrack,
            Count(done),
            of,
            share,
            Join(Count(needed - done) + " " + unit + " to go", SeasonsLeft(span)));
    }

    // --- League finish -------------------------------------------------------

    private static AmbitionVerdict League(Ambition ambition, AmbitionFacts facts, Span span)
    {
        var target = (int)Math.Max(1, ambition.Value);
        int position;
        int played, games;
        string competition;
        // The period is judged on its last season, or on the current one when it has no end. Any
        // season other than the current one is read from that season's last checkpoint.
        var season = span.To ?? span.Current;

        if (season == span.Current)
        {
            if (facts.League is not { } live)
                return new AmbitionVerdict(AmbitionState.CantTell, "–", "no league table in this save", 0d,
                    "No league table could be read from this save.");

            position = live.Position;
            played = live.Played;
            games = live.Games;
            competition = live.Name;
        }
        else
        {
            // Last in list order, taken as the latest reading of that season.
            var ended = facts.Checkpoints.LastOrDefault(c => c.Season == season);
            if (ended is null)
                return new AmbitionVerdict(AmbitionState.CantTell, "–", "no save read that season", 0d,
                    "No save of that season was read.");

            // A table read before the league ended cannot settle the target. It shows the position
            // as on track, with no share.
            if (ended.Position is not { } read)
                return new AmbitionVerdict(AmbitionState.CantTell, "–", "no league position read that season", 0d,
                    "No league position was read from the last save of that season.");

            if (!ended.IsLeagueComplete)
                return new AmbitionVerdict(AmbitionState.OnTrack, AmbitionSeasons.Ordinal(read),
                    "last read before the league ended", 0d, "The last save read that season was before the league ended.");

            position = read;
            played = ended.Played ?? 0;
            games = ended.Games ?? 0;
            competition = ended.League ?? "the league";
        }

        var label = AmbitionSeasons.Ordinal(position);
        // Example: a target of 4th while 8th gives 0.5.
        var share = Math.Clamp((double)target / position, 0d, 1d);

        // Games of 0 means the league length is unknown, so then only a closed span can settle the
        // finish.
        var finished = games > 0 && played >= games;
        var left = games - played;
        if (finished || span.IsClosed)
        {
            return position <= target
                ? new AmbitionVerdict(AmbitionState.Met, label, "in " + competition + " · final table", 1d, "Finished " + label)
                : new AmbitionVerdict(AmbitionState.Missed, label, "in " + competition + " · final table", share, "Finished " + label);
        }

        var toGo = left > 0 ? Count(left) + " " + (left == 1 ? "game" : "games") + " left" : string.Empty;

        // Outside the target with games still to play reads at risk, not missed. Only the final
        // table or a closed span misses.
        if (position > target)
            return new AmbitionVerdict(
                AmbitionState.AtRisk,
                label,
                Join(Count(position - target) + " " + (position - target == 1 ? "place" : "places") + " to go", toGo),
                share,
                Join("Outside the top " + target, toGo));

        return new AmbitionVerdict(
            AmbitionState.OnTrack,
            label,
            Join("in " + competition, toGo),
            share,
            Join("Inside the target", toGo));
    }

    // --- Balance -------------------------------------------------------------

    /// <summary>The balance to account the season on: the live read for the current one, the last checkpoint of every finished one.</summary>
    private static long? BalanceFor(AmbitionFacts facts, Span span)
        => span.IsClosed
            ? facts.Checkpoints.LastOrDefault(c => c.Season == span.To)?.BalanceGbp
            : facts.Balance;

    private static AmbitionVerdict Debt(Ambition ambition, AmbitionFacts facts, Span span)
    {
        if (ambition.BaselineBalance is not { } baseline)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "no balance when set", 0d,
                "The club's balance could not be read when this was set.");

        if (BalanceFor(facts, span) is not { } now)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "balance not read", 0d,
                "The club's balance could not be read.");

        // Value is the amount to pay down from the balance when set. Zero or less asks for the
        // debt to be cleared, a balance of 0. Example: set at -£10m with a Value of £4m gives a
        // target of -£6m.
        var owed = ambition.Value <= 0 ? 0 : baseline + ambition.Value;
        var left = AmbitionSeasons.Money(now);
        var from = "from " + AmbitionSeasons.Money(baseline) + " when set";

        if (now >= owed)
            return new AmbitionVerdict(AmbitionState.Met, left, from, 1d,
                ambition.Value <= 0 ? "Debt cleared" : AmbitionSeasons.Money(now - baseline) + " paid down");

        // Progress from the baseline to the target. Set at -£10m with a target of -£6m and -£8m
        // now gives 0.5. The equal case is caught, so this never divides by zero.
        var share = owed == baseline ? 1d : Math.Clamp(((double)now - baseline) / (owed - baseline), 0d, 1d);
        var toGo = AmbitionSeasons.Money(owed - now) + " to go";

        if (span.IsClosed)
            return new AmbitionVerdict(AmbitionState.Missed, left, from, share, PeriodEnded(span));

        // A balance lower than when set means the debt has grown. It reads at risk, with no
        // progress shown.
        if (now < baseline)
            return new AmbitionVerdict(AmbitionState.AtRisk, left, from, 0d,
                "Debt up " + AmbitionSeasons.Money(baseline - now) + " since set");

        return new AmbitionVerdict(AmbitionState.OnTrack, left, from, share, Join(toGo, SeasonsLeft(span)));
    }

    private static AmbitionVerdict Balance(Ambition ambition, AmbitionFacts facts, Span span)
    {
        if (BalanceFor(facts, span) is not { } now)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "balance not read", 0d,
                "The club's balance could not be read.");

        var floor = ambition.Value;
        var shown = AmbitionSeasons.Money(now);
        var target = "at least " + AmbitionSeasons.Money(floor);
        // Share of the floor reached. At or above the floor it is full; below a floor of zero or
        // less it is 0.
        var share = now >= floor ? 1d : floor > 0 ? Math.Clamp((double)now / floor, 0d, 1d) : 0d;

        if (span.IsClosed)
            return now < floor
                ? new AmbitionVerdict(AmbitionState.Missed, shown, target, share, PeriodEnded(span))
                : new AmbitionVerdict(AmbitionState.Met, shown, target, 1d, "Held to the end");

        // Below the floor before the period closes reads as over, not missed, since income can
        // still lift it.
        if (now < floor)
            return new AmbitionVerdict(AmbitionState.Over, shown, target, share,
                AmbitionSeasons.Money(floor - now) + " under · income can bring it back");

        // A balance still above the floor but close to it reads as at risk: the margin
        // left is measured against the larger of the two figures.
        const double nearAt = 1 - RiskShare;
        // Example: a floor of £10m with £11m gives 1/11, about 0.09, which is under 0.15 and reads
        // at risk. £12m gives about 0.17 and reads on track. Both figures at zero give a gap of 1.
        var scale = Math.Max(Math.Abs((double)floor), Math.Abs((double)now));
        var gap = scale == 0 ? 1d : ((double)now - floor) / scale;
        return gap < nearAt
            ? new AmbitionVerdict(AmbitionState.AtRisk, shown, target, share,
                AmbitionSeasons.Money(now - floor) + " above the floor")
            : new AmbitionVerdict(AmbitionState.OnTrack, shown, target, share,
                AmbitionSeasons.Money(now - floor) + " above the floor");
    }

    /// <summary>How much of the transfer budget is left, against the budget it started from.</summary>
    private static AmbitionVerdict TransferBudget(Ambition ambition, AmbitionFacts facts, Span span)
    {
        var closing = span.IsClosed
            ? facts.Checkpoints.LastOrDefault(c => c.Season == span.To)?.TransferBudgetGbp
            : facts.TransferBudget;
        if (closing is not { } left)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "transfer budget not read", 0d,
                "The transfer budget could not be read from this save.");

        // An every-season ambition read for a later season than the one it was set in
        // takes that season's first checkpoint as its starting budget.
        var baseline = ambition.Period == AmbitionPeriod.EverySeason && span.To is { } readTo && readTo != ambition.SetSeason
            ? facts.Checkpoints.FirstOrDefault(c => c.Season == readTo)?.TransferBudgetGbp
            : ambition.BaselineTransferBudget;

        var shown = AmbitionSeasons.Money(left) + " left";
        var of = baseline is { } set && set > 0 ? "of " + AmbitionSeasons.Money(set) : string.Empty;
        // Share of the starting budget spent: starting from £20m with £5m left gives 0.75. With no
        // positive starting budget it is 1 when over and 0 otherwise.
        var share = baseline is { } budget && budget > 0
            ? Math.Clamp(((double)budget - left) / budget, 0d, 1d)
            : left < 0 ? 1 : 0;

        // A negative amount left means the budget is overspent, and the bar shows full.
        if (left < 0)
        {
            var over = AmbitionSeasons.Money(-left) + " over budget";
            return span.IsClosed
                ? new AmbitionVerdict(AmbitionState.Missed, shown, of, 1d, PeriodEnded(span))
                : new AmbitionVerdict(AmbitionState.Over, shown, of, 1d, over + " · sales can bring it back");
        }

        if (span.IsClosed)
            return new AmbitionVerdict(AmbitionState.Met, shown, of, share, "Stayed within the budget");

        // Within budget and not yet closed: the label says how much of the budget is
        // gone, since the figure already says how much is left.
        var used = share.ToString("P0") + " of the budget used";
        // 85% used or more reads at risk. From £20m, £4m left is 80% and on track, while £3m left
        // is 85% and at risk.
        return share >= RiskShare
            ? new AmbitionVerdict(AmbitionState.AtRisk, shown, of, share, used)
            : new AmbitionVerdict(AmbitionState.OnTrack, shown, of, share, used);
    }

    // --- Transfers -----------------------------------------------------------

    /// <summary>
    /// The verdict with nothing to count. "£0" or "0 of 2" here would say the period
    /// held when it was never counted.
    /// </summary>
    private static AmbitionVerdict NoMoves()
        => new(AmbitionState.CantTell, "–", "transfers not read", 0d,
            "This career's transfers could not be read. Re-import the save to read them.");

    /// <summary>The period's permanent deals, in or out — loans are spells, not money.</summary>
    private static IEnumerable<ClubMoveDto> MovesIn(IReadOnlyList<ClubMoveDto> moves, Span span)
        => moves.Where(m => m.IsPermanent
                && AmbitionSeasons.Of(m.Date) >= span.From
                && AmbitionSeasons.Of(m.Date) <= (span.To ?? span.Current));

    private static AmbitionVerdict NetSpend(Ambition ambition, AmbitionFacts facts, Span span)
    {
        // With no move list at all there is nothing to tell from. An empty list counts as no
        // moves.
        if (facts.Moves is not { } moves)
            return NoMoves();

        long paid = 0, cleared = 0;
        foreach (var move in MovesIn(moves, span))
        {
            // A move in pays its fee out; a move out brings its fee in.
            if (move.IsIn) paid += move.Fee;
            else cleared += move.Fee;
        }

        // Can be negative when sales outweigh purchases, which stays within any limit of zero or
        // more.
        var net = paid - cleared;
        var limit = ambition.Value;
        var figure = AmbitionSeasons.Money(net) + " net";
        var of = $"of {AmbitionSeasons.Money(limit)} · {AmbitionSeasons.Money(paid)} paid, {AmbitionSeasons.Money(cleared)} in";
        return LimitVerdict(net, limit, figure, of, span,
            over => AmbitionSeasons.Money(over) + " over · sales can bring it back",
            left => AmbitionSeasons.Money(left) + " left to spend");
    }

    private static AmbitionVerdict Signings(Ambition ambition, AmbitionFacts facts, Span span)
    {
        if (facts.Moves is not { } moves)
            return NoMoves();

        // Only permanent deals count, so a loan in is not a signing.
        var signed = MovesIn(moves, span).Count(m => m.IsIn);
        var limit = ambition.Value;
        var figure = Count(signed);
        var of = "of at most " + Count(limit) + " signed";

        if (signed > limit)
        {
            if (!span.IsClosed)
                return new AmbitionVerdict(AmbitionState.Over, figure, of, 1d, Count(signed - limit) + " more than the limit");
            return new AmbitionVerdict(AmbitionState.Missed, figure, of, 1d, PeriodEnded(span));
        }

        // A share of the whole limit, not of what is left of it: a cap of four with three
        // used is 75%, not "all the way" because one signing remains.
        var share = limit <= 0 ? 0 : Math.Clamp((double)signed / limit, 0d, 1d);
        if (span.IsClosed)
            return new AmbitionVerdict(AmbitionState.Met, figure, of, share, "Kept to the limit");

        // Exactly at the cap reads at risk, because one more signing would break it.
        return signed == limit
            ? new AmbitionVerdict(AmbitionState.AtRisk, figure, of, share, "No more signings left")
            : new AmbitionVerdict(AmbitionState.OnTrack, figure, of, share, Count(limit - signed) + " signings left");
    }

    private static AmbitionVerdict PlayersOut(Ambition ambition, AmbitionFacts facts, Span span)
    {
        if (facts.Moves is not { } moves)
            return NoMoves();

        var done = MovesIn(moves, span).Count(m => !m.IsIn);
        // A target under 1 counts as 1, so nothing moved out never meets it.
        return CountVerdict(done, (int)Math.Max(1, ambition.Value), span, "players out");
    }

    // --- Wages ---------------------------------------------------------------

    private static AmbitionVerdict WageBill(Ambition ambition, AmbitionFacts facts, Span span)
    {
        var bill = span.IsClosed
            ? facts.Checkpoints.LastOrDefault(c => c.Season == span.To)?.WageBillGbp
            : facts.WageBill;
        if (bill is not { } wages)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "wages not read", 0d,
                "The squad's wages could not be read from this save.");

        var figure = AmbitionSeasons.Money(wages) + " a week";
        var of = "of " + AmbitionSeasons.Money(ambition.Value) + " a week";
        return LimitVerdict(wages, ambition.Value, figure, of, span,
            over => AmbitionSeasons.Money(over) + " a week over · moving players on brings it down",
            left => AmbitionSeasons.Money(left) + " a week of room");
    }

    private static AmbitionVerdict WageBudget(AmbitionFacts facts, Span span)
    {
        // A closed season reads the budget and the bill from its last checkpoint.
        var checkpoint = span.IsClosed ? facts.Checkpoints.LastOrDefault(c => c.Season == span.To) : null;
        // Both come from the same checkpoint. With none, both are null and the budget message is
        // the one shown.
        var budget = span.IsClosed ? checkpoint?.WageBudgetGbp : facts.WageBudget;
        var bill = span.IsClosed ? checkpoint?.WageBillGbp : facts.WageBill;

        if (budget is not { } limit)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "wage budget not read", 0d,
                "The wage budget could not be read from this save.");
        if (bill is not { } wages)
            return new AmbitionVerdict(AmbitionState.CantTell, "–", "wages not read", 0d,
                "The squad's wages could not be read from this save.");

        var figure = AmbitionSeasons.Money(wages) + " a week";
        var of = "of " + AmbitionSeasons.Money(limit) + " a week";
        return LimitVerdict(wages, limit, figure, of, span,
            over => AmbitionSeasons.Money(over) + " a week over the budget · moving players on brings it down",
            left => AmbitionSeasons.Money(left) + " a week of room");
    }

    /// <summary>
    /// The one verdict for a figure that must stay at or under its limit — the net
    /// spend, the wage bill, the wage budget — so the states read the same across the
    /// three rather than each carrying its own. <c>CantTell</c> is decided by the caller,
    /// which is the only thing that knows what an unreadable figure is called.
    /// </summary>
    private static AmbitionVerdict LimitVerdict(
        long used,
        long limit,
        string figure,
        string of,
        Span span,
        Func<long, string> overText,
        Func<long, string> leftText)
    {
        // With a limit of zero or less, any use counts as the whole limit. Example: £90k of a
        // £100k limit is 0.9, past RiskShare, so it reads at risk.
        var share = limit > 0 ? Math.Clamp((double)used / limit, 0d, 1d) : used > 0 ? 1 : 0;

        // Strictly over: a figure equal to its limit is held.
        if (used > limit)
        {
            if (!span.IsClosed)
                return new AmbitionVerdict(AmbitionState.Over, figure, of, 1d, overText(used - limit));
            return new AmbitionVerdict(AmbitionState.Missed, figure, of, 1d, PeriodEnded(span));
        }

        if (span.IsClosed)
            return new AmbitionVerdict(AmbitionState.Met, figure, of, share, "Held to the end");

        return share >= RiskShare
            ? new AmbitionVerdict(AmbitionState.AtRisk, figure, of, share, leftText(limit - used))
            : new AmbitionVerdict(AmbitionState.OnTrack, figure, of, share, leftText(limit - used));
    }

    // --- Small pieces --------------------------------------------------------

    private static string Count(long n) => n.ToString("N0");

    /// <summary>
    /// Skips an empty part, so no stray separator shows.
    /// </summary>
    private static string Join(string first, string second)
        => first.Length == 0 ? second : second.Length == 0 ? first : first + " · " + second;

    private static string PeriodEnded(Span span)
        => span.To is { } to ? AmbitionSeasons.Label(to) + " is over" : "The period is over";

    /// <summary>
    /// Counts from the latest read season: an end two seasons on gives "2 more seasons after this".
    /// The end season itself, or any earlier one, says "last season".
    /// </summary>
    private static string SeasonsLeft(Span span)
        => span.To is not { } to
            ? string.Empty
            : ((to - span.Current) switch
            {
                <= 0 => "last season",
                1 => "one more season after this, to " + AmbitionSeasons.Label(to),
                var n => n + " more seasons after this, to " + AmbitionSeasons.Label(to),
            });

    /// <summary>Which seasons an ambition is about, and whether every one of them has been read.</summary>
    internal readonly record struct Span(int From, int? To, bool IsClosed, int Current)
    {
        public bool IsOneSeason => To == From;
        /// <summary>
        /// False for a period with no end, since a null To never equals Current.
        /// </summary>
        public bool IsFinalSeason => To == Current;
    }
}
