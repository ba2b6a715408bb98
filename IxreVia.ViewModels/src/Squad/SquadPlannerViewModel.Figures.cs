using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

public sealed partial class SquadPlannerViewModel : PageViewModel
{
    /// <summary>
    /// This club's candidates for a role, best first: every player the role monitors for the tier,
    /// ordered by the supplied scorer's combined figure.
    /// </summary>
    /// <param name="slot">The role being chosen for.</param>
    /// <param name="tier">The profile tier chosen for the view.</param>
    /// <param name="figures">Scores a player in the role for the tier.</param>
    public static IReadOnlyList<SquadPlannerPlayer> BestFirst(
        SquadSlot slot,
        ProfileTier tier,
        Func<SquadSlot, SquadPlannerPlayer, ProfileTier, SquadCombinedFigures> figures)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(figures);
        // A player with no combined figure sorts as -1, so below every scored player whose figure
        // is zero or above. Keys are computed once per player, and the sort is stable, so ties
        // keep the order the role monitors them in.
        return slot.MonitoringFor(tier).OrderByDescending(m => figures(slot, m, tier).Combined ?? -1).ToList();
    }

    /// <summary>
    /// Figures one player in a role: the youth tier reads the projected perspective when the
    /// planner can project, every other tier the live one.
    /// </summary>
    public SquadCombinedFigures FiguresFor(SquadSlot slot, SquadPlannerPlayer player, ProfileTier tier)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(player);
        // Only the youth tier, and only when the planner can project, reads the projected
        // perspective. Figures from here are never the if-familiar kind.
        return CombinedFor(slot, player, tier == ProfileTier.Youth && CanProject, false);
    }

    /// <summary>Combined rating and marked specialities for a player at a slot — the projected Pos/Role when taking the supplied future-season perspective, live otherwise.</summary>
    private SquadCombinedFigures CombinedFor(
        SquadSlot slot,
        SquadPlannerPlayer player,
        bool projected,
        bool familiar)
    {
        SquadPerspectiveScoresDto reading = player.Perspective(projected);

        // One fit scorer per phase; familiarity picks the if-familiar scoring.
        double? Fit(ScoringPhase phase) => familiar
            ? SquadScoring.RoleScoreIfFamiliar(reading, slot.PositionFor(phase), slot.RoleFor(phase), phase)
            : SquadScoring.RoleScore(reading, slot.PositionFor(phase), slot.RoleFor(phase), phase);

        // Remaining contract length in decimal years; the save's date while loaded, the machine's
        // date otherwise. Left unset when the expiry date doesn't parse.
        double? contractYearsLeft = null;
        // The pattern only binds the day difference, because an int always matches. What decides
        // the branch is whether the expiry date parses.
        if (SquadFormat.TryParseDate(player.Row.ContractExpiryDate, out DateOnly contractEnd)
            && contractEnd.DayNumber - (_saveDate ?? DateOnly.FromDateTime(DateTime.Today)).DayNumber is { } remainingDays)
        {
            // An expired contract gives negative days, and the clamp turns that into 0. 365.25
            // spreads leap days over the year, so 730 days left gives 730 / 365.25 ≈ 2.0 years.
            contractYearsLeft = Math.Max(0d, remainingDays / 365.25d);
        }

        return new SquadCombinedFigures(
            Fit(ScoringPhase.InPossession),
            Fit(ScoringPhase.OutOfPossession),
            AbilityRings(slot, player, reading, familiar),
            contractYearsLeft,
            player.Row.SquadStatusName ?? string.Empty,
            familiar);
    }

    /// <summary>
    /// The ability tile's figures as ring data: a single CA ring when the format shows current
    /// ability, otherwise one effective-CA ring per distinct position the slot plays.
    /// </summary>
    private IReadOnlyList<SquadAbilityRing> AbilityRings(SquadSlot slot, SquadPlannerPlayer player, SquadPerspectiveScoresDto reading, bool familiar = false)
    {
        // When the format shows current ability, one ring carries the CA, with the PA as its peak
        // where it is above the CA, toned by the in-possession league spread.
        if (Figures.ShowsCurrentAbility)
        {
            int caForBars = reading.CurrentAbility;
            int pa = player.Row.PotentialAbility;
            SquadLeagueSpread paSpread = slot.LeagueSpreadFor(ScoringPhase.InPossession);
            // The peak is only set when PA is above CA. With CA 150 and PA 150 the ring has no
            // peak.
            return [new SquadAbilityRing(caForBars, pa > caForBars ? pa : null, string.Empty,
                $"Current ability {caForBars}, potential {pa}", null,
                SquadAbilityRing.LeagueTone(caForBars, paSpread))];
        }

        // A peak needs both the planner able to project and a future perspective that is actually
        // projected.
        SquadPerspectiveScoresDto? peak = !CanProject ? null : player.Scores.Future is { IsProjected: true } f ? f : null;

        // One ring per distinct position the player is fitted at, each toned by that position's own
        // league spread.
        List<SquadPositionOption> positions = [.. new[] { slot.PositionFor(ScoringPhase.InPossession), slot.PositionFor(ScoringPhase.OutOfPossession) }.DistinctBy(p => p.PositionTypeName)];
        // The two phases fitted at the same position type give a single ring. The tone always
        // comes from the live effective CA, not the projected peak.
        return [.. positions.Select(position =>
            new SquadAbilityRing(
                SquadScoring.EffectiveCa(reading, position),
                peak == null ? null : SquadScoring.EffectiveCa(peak, position),
                SquadFormat.Short(SquadFormat.EffectiveCa(SquadScoring.EffectiveCa(reading, position), position.Key, Figures)),
                $"{position.Label} effective CA {SquadFormat.Short(SquadFormat.EffectiveCa(SquadScoring.EffectiveCa(reading, position), position.Key, Figures))}, potential {player.Row.PotentialAbility}"
                + (peak == null ? "" : $" — projected peak {SquadFormat.Short(SquadFormat.EffectiveCa(SquadScoring.EffectiveCa(peak, position), position.Key, Figures))}"),
                position.Label,
                SquadAbilityRing.LeagueTone(
                    SquadScoring.EffectiveCa(reading, position),
                    slot.LeagueSpreadFor(ScoringPhase.InPossession, position.Key))))];
    }

    /// <summary>The two columns an ability tile is headed by: CA and PA when the format shows current
    /// ability, effective CA and its projected peak otherwise.</summary>
    public static SquadStatColumnPair AbilityColumns(FigureFormat figures) =>
        figures.ShowsCurrentAbility
            ? new SquadStatColumnPair(SquadStatColumns.Find("ca"), SquadStatColumns.Find("pa"))
            : new SquadStatColumnPair(SquadStatColumns.Find("effectiveCa"), SquadStatColumns.Find("peakEffectiveCa"));

    /// <summary>Text and tone of one role body stat-columns column for an occupant in the given phase,
    /// from the reading that occupant occupies and the fit that phase scores by.</summary>
    private (string Text, ScoreTone Tone) FormatColumn(SquadStatColumn column, SquadSlotEntry entry, SquadPositionOption position, SquadRoleOption role, ScoringPhase phase)
    {
        SquadPlannerPlayer? p = entry.Player;
        // An empty slot leaves the cell blank with the default tone, unlike the dash used for
        // missing figures.
        if (p == null)
        {
            return (string.Empty, ScoreTone.Default);
        }

        // Future and youth-target entries, and prospects, read projected figures only while the
        // planner can project. Otherwise every occupant reads its live perspective.
        return FormatColumn(column, p, (entry.IsFuture || entry.IsYouthTarget) && CanProject, position, role, phase, entry.IsProspect && CanProject, Figures, CanProject);
    }

    /// <summary>Columns a prospect reads from its projected perspective: attributes and the ability and fit columns.</summary>
    public static bool IsProspectColumn(SquadStatColumn column) => column.AttributeProperty is not null
        || column.Key is "effectiveCa" or "effectiveCaIfFamiliar"
            or "posScore" or "roleScore" or "ca";

    /// <summary>Whether a column reads the projection for this entry's holder: a non-future prospect with a projection, on a prospect column whose attribute (if any) the projection carries.</summary>
    private static bool IsProjectedForProspect(SquadStatColumn column, SquadSlotEntry entry)
    {
        if (!entry.IsProspect || entry.IsFuture || !IsProspectColumn(column)
            || entry.Player?.Scores.Future is not { IsProjected: true } projection)
        {
            return false;
        }

        // An ability or fit column counts as projected. An attribute column counts only when the
        // projection carries that attribute.
        return column.AttributeProperty is null || projection.Attributes.ContainsKey(column.AttributeProperty);
    }

    /// <summary>
    /// Text and tone of one stat-columns column for a squad player, read from one perspective —
    /// the future one when asked for, or for a prospect on a prospect column.
    /// </summary>
    /// <param name="phase">The phase whose position and role the fit columns score by.</param>
    public static (string Text, ScoreTone Tone) FormatColumn(
        SquadStatColumn column,
        SquadPlannerPlayer player,
        bool isFuture,
        SquadPositionOption position,
        SquadRoleOption role,
        ScoringPhase phase,
        bool prospect = false,
        FigureFormat? figures = null,
        bool canProject = true)
    {
        figures ??= FigureFormat.Full;
        // && binds tighter than ||, so this reads isFuture || (prospect &&
        // IsProspectColumn(column)). A prospect reads its projection only on prospect columns. The
        // perspective is chosen before the visibility check, but a hidden column never uses it.
        SquadPerspectiveScoresDto reading = player.Perspective(isFuture || prospect && IsProspectColumn(column));
        if (!SquadStatColumns.Shows(column, figures))
        {
            // A column the figure format hides always shows a dash with no tone.
            return ("—", ScoreTone.None);
        }

        // Attribute columns come off the chosen perspective's attributes.
        if (column.AttributeProperty is { } attrKey)
        {
            // A missing attribute shows and is toned as 0.
            int value = SquadScoring.Attribute(reading, player.Row, attrKey) ?? 0;
            return (value.ToString(), SquadFormat.AttributeTone(value));
        }

        switch (column.Key)
        {
            case "ca":
                int ca = reading.CurrentAbility;
                return (ca.ToString(), ScoreTone.Primary);
            case "pa":
                // PA always comes from the row, so live and future perspectives show the same PA.
                int pa = player.Row.PotentialAbility;
                return (pa.ToString(), ScoreTone.Primary);
            case "effectiveCa":
                return SquadFormat.EffectiveCa(SquadScoring.EffectiveCa(reading, position), position.Key, figures);
            case "effectiveCaIfFamiliar":
                return SquadFormat.EffectiveCa(SquadScoring.EffectiveCaIfFamiliar(reading, position), position.Key, figures);
            case "peakEffectiveCa":
                // The projection's effective CA at the rated position; a dash when no projection
                // is available.
                SquadPerspectiveScoresDto? peak = canProject && player.Scores.Future is { IsProjected: true } f ? f : null;
                // The peak ignores isFuture and depends only on canProject and a projected future
                // perspective.
                return peak is null
                    ? ("—", ScoreTone.None)
                    : SquadFormat.EffectiveCa(SquadScoring.EffectiveCa(peak, position), position.Key, figures);
            case "posScore":
                double? posFit = SquadScoring.PositionScore(reading, position, phase);
                return posFit is { } pv
                    ? (SquadFormat.Fit(pv), SquadFitTone.Of(posFit))
                    : ("—", ScoreTone.None);
            case "roleScore":
                double? roleFit = SquadScoring.RoleScore(reading, position, role, phase);
                return roleFit is { } rv
                    ? (SquadFormat.Fit(rv), SquadFitTone.Of(roleFit))
                    : ("—", ScoreTone.None);
            case "playingTime":
                // A blank or whitespace-only status shows as a dash.
                return player.Row.SquadStatusName is { } status && !string.IsNullOrWhiteSpace(status)
                    ? (SquadFormat.ShortPlayingTime(status), ScoreTone.Primary)
                    : ("—", ScoreTone.None);
            case "development":
                return player.Row.DevelopmentScore is { } dev
                    ? (SquadFormat.Short(figures.Development(dev)), SquadFormat.AttributeTone(dev))
                    : ("—", ScoreTone.None);
            case "age":
                int age = player.Age;
                return (age.ToString(), ScoreTone.Primary);
            case "contractYears":
                PlayerRow contract = player.Row;
                if (string.IsNullOrWhiteSpace(contract.ContractExpiryDate))
                {
                    // No expiry date but a start date shows "None". With neither date the cell
                    // shows a dash.
                    return !string.IsNullOrWhiteSpace(contract.ContractStartDate)
                        ? ("None", ScoreTone.Default)
                        : ("—", ScoreTone.None);
                }

                if (!SquadFormat.TryParseDate(contract.ContractExpiryDate, out DateOnly expiry))
                {
                    return ("—", ScoreTone.None);
                }

                double years = SquadFormat.ContractYearsLeft(expiry);
                // The "0.0" format uses the current culture's decimal separator. For example, 1.98
                // years shows as "2.0".
                return (years.ToString("0.0"), SquadFormat.ContractYearsTone(years));
            case "askingPrice":
                // A declared figure for a player who is for sale keeps the primary tone; anything
                // else takes the default one.
                bool priced = player.Row.AskingPriceGbp is { } asking && !LikelyPriceColumns.IsNotForSale(asking);
                // The text is built from the price even when the tone is default, for example a
                // not-for-sale value.
                return (
                    SquadFormat.AskingPrice(player.Row.AskingPriceGbp),
                    priced ? ScoreTone.Primary : ScoreTone.Default);
            default:
                // An unrecognised column key gives a blank cell with the default tone.
                return (string.Empty, ScoreTone.Default);
        }
    }
}
