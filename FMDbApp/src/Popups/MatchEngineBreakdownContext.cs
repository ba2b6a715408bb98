/*
 * Turns a MatchEngineBreakdown into ready-to-show strings, colours and rows for a popup with a
 * player's match-engine scores today and, when a projection exists, at his projected ability. The
 * constructor does all the work once. It reads the now and future scores, formats each figure
 * through small static helpers, and fills two row lists and two notes. A local row factory builds
 * every row, joining the grid name and explanation into the tooltip and stamping HasFuture, so
 * each row agrees with the context on whether a future column exists. Nothing changes after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FMDbApp.Controls;
using FMDbApp.Models;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Popups;

public sealed record MatchEngineBreakdownRow(
    string Label, string Tooltip, string Now, string? Future,
    Color NowColor, Color FutureColor, bool HasFutureColumn)
{
    /// <summary>
    /// A null Future marks a single-value row, such as familiarity, which the layout spreads across
    /// both columns.
    /// </summary>
    public bool SpansBothColumns => Future is null;
    /// <summary>
    /// Needs both a future value and a future column. A row built for a context without a
    /// projection never shows a future cell.
    /// </summary>
    public bool ShowsFuture => Future is not null && HasFutureColumn;
}

public sealed class MatchEngineBreakdownContext
{
    /// <summary>
    /// Shown wherever the import stored no figure. The OrAbsent helpers, CaDeltaText and Percentile
    /// all fall back to it.
    /// </summary>
    private const string Absent = "—";

    public MatchEngineBreakdownContext(MatchEngineBreakdown breakdown)
    {
        // Fails before any member of the breakdown is read, so a null breakdown never gets a
        // half-built context.
        ArgumentNullException.ThrowIfNull(breakdown);
        var now = breakdown.Now;
        var future = breakdown.Future;

        Title = now.Label + " · match engine";
        Subtitle = future is null
            ? breakdown.PlayerName
            : breakdown.PlayerName + " · as he is, and projected to the ability he develops to, " +
              breakdown.ProjectedAbility.ToString(CultureInfo.InvariantCulture) + ".";

        HasFuture = future is not null;
        NowValue = now.Adjusted;
        // Falls back to 0 when there is no projection. Consumers should check HasFuture before
        // treating it as a score.
        FutureValue = future?.Adjusted ?? 0;
        NowTooltip = "Scored on his attributes as they are today.";
        FutureTooltip = future is null
            ? string.Empty
            : "Scored on his projected attributes, at the " +
              breakdown.ProjectedAbility.ToString(CultureInfo.InvariantCulture) + " ability his development score says he " +
              "reaches - at or under his potential, not the potential itself.";

        // Default cell colour, captured by the row factory so rows given no explicit colour use
        // it.
        var plain = ThemeColors.TextPrimary;

        // The familiarity row passes a null future on purpose. FamiliarityText only ever formats
        // the now score, so the rating appears once, spanning both columns.
        ScoreRows =
        [
            row("Raw ability", "Impact score",
                "What his attributes are worth to the match engine in this position, out of 100, " +
                "as if he had learned it. Not a role fit: it weights what actually decides matches, " +
                "so a technically superb but slow playmaker can score well as a role and poorly here. " +
                "The ingredient effective CA if fully familiar is mapped from.",
                Out100(now.Raw), future is null ? null : Out100(future.Raw)),
            row("Familiarity", "Familiarity",
                "FM's own 1-20 rating for how well he knows the position, and what it does to the " +
                "impact score: a natural keeps all of it, an accomplished player 96%, competent 90%, " +
                "unconvincing 82%, and a position he has never played 60%.",
                FamiliarityText(now), null),
            row("Adjusted for familiarity", "Impact score (adjusted)",
                "The raw impact score scaled by how well he knows the position, so it is what he could " +
                "deliver there today rather than what his attributes would be worth if he learned it. " +
                "The ingredient effective CA (now) is mapped from.",
                Out100(now.Adjusted), future is null ? null : Out100(future.Adjusted)),
        ];

        // Every figure here may be missing and then shows the dash. The CA delta row is the only
        // coloured one. Its future colour falls back to plain when there is no projection, because
        // CaDeltaColor cannot be given a null score.
        PopulationRows =
        [
            row("Efficiency", "Ability efficiency",
                "Whether his ability is spent on the attributes the match engine rewards. 50 is the typical " +
                "player of his ability, 75 is unusually well built, 90 is an extreme specialist. It says " +
                "nothing about how good he is - a modest player can score 80, and a great one 40.",
                Out100OrAbsent(now.Efficiency), future is null ? null : Out100OrAbsent(future.Efficiency)),
            row("Effective CA", "Effective CA",
                "The ability a typical player in this position would need to be this good. Read it against " +
                "his actual ability: a 145 that plays like a 170 has his ability in the attributes that " +
                "matter, and the reverse means it is not.",
                PlainOrAbsent(now.EffectiveCa), future is null ? null : PlainOrAbsent(future.EffectiveCa)),
            row("CA delta", "Ability gap",
                "Effective CA less actual CA. Positive means his attributes are worth more than they cost him; " +
                "negative means ability is tied up in things the match engine barely uses.",
                CaDeltaText(now), future is null ? null : CaDeltaText(future), CaDeltaColor(now), future is null ? plain : CaDeltaColor(future)),
            row("Ability percentile", "Impact rank",
                "Where his impact score ranks among everyone FM rates competent or better in the position. " +
                "99 puts him in the top 1% of them.",
                Percentile(now.AbilityPercentile), future is null ? null : Percentile(future.AbilityPercentile)),
            row("Efficiency percentile", "Efficiency rank",
                "Where his efficiency ranks among those same players - how rare a build this is, rather than " +
                "how good he is.",
                Percentile(now.EfficiencyPercentile), future is null ? null : Percentile(future.EfficiencyPercentile)),
        ];

        // The note is needed only when today's score lacks the calibration figures. An empty
        // string hides it through HasPopulationNote.
        PopulationNote = now.HasPopulationFigures
            ? string.Empty
            : "Efficiency, effective CA and the percentiles are written by the import's calibration pass. " +
              "This player has none on file - he is not in the imported database, or the database was built before that pass ran.";

        // Three outcomes: empty with no projection, and otherwise one of two texts depending on
        // whether the projection carries population figures.
        FutureNote = future is null
            ? string.Empty
            : future.HasPopulationFigures
                ? "Future is him at the peak ability he is expected to reach, scored on his projected attributes. " +
                  "Efficiency, effective CA and the percentiles there compare those attributes with today's players at the position."
                : "Future is him at the peak ability he is expected to reach, scored on his projected attributes. " +
                  "Efficiency, effective CA and the percentiles stay blank: the import stored none for his " +
                  "projection.";

        // A local function can be called above its declaration. It reads HasFuture, so HasFuture
        // must be assigned before ScoreRows and PopulationRows are built, or every row would
        // report no future column.
        MatchEngineBreakdownRow row(
            string label, string gridName, string explanation, string now, string? future,
            Color? nowColor = null, Color? futureColor = null)
            => new(label, gridName + " — " + explanation, now, future, nowColor ?? plain, futureColor ?? plain, HasFuture);
    }

    public string Title { get; }
    public string Subtitle { get; }
    public bool HasFuture { get; }
    public double NowValue { get; }
    public double FutureValue { get; }
    public string NowTooltip { get; }
    public string FutureTooltip { get; }
    public IReadOnlyList<MatchEngineBreakdownRow> ScoreRows { get; }
    public IReadOnlyList<MatchEngineBreakdownRow> PopulationRows { get; }
    public string PopulationNote { get; }
    /// <summary>
    /// Only the emptiness of the note is tested, so any non-empty text shows it.
    /// </summary>
    public bool HasPopulationNote => PopulationNote.Length > 0;
    public string FutureNote { get; }
    public bool HasFutureNote => FutureNote.Length > 0;

    /// <summary>
    /// Invariant culture keeps the digits stable across locales. For example, 73 becomes "73 /
    /// 100".
    /// </summary>
    private static string Out100(int value) => value.ToString(CultureInfo.InvariantCulture) + " / 100";
    private static string Out100OrAbsent(int? value) => value is null ? Absent : Out100(value.Value);
    /// <summary>
    /// A present value is written bare, for example 168, and a null becomes the dash.
    /// </summary>
    private static string PlainOrAbsent(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? Absent;

    /// <summary>
    /// Name, FM's own 1-20 rating and the resulting multiplier.
    /// </summary>
    private static string FamiliarityText(MatchEngineScore score)
        => $"{score.FamiliarityLabel} · {Math.Clamp(score.FamiliarityRating, 1, 20)}/20 · " +
           $"x{score.FamiliarityMultiplier.ToString("0.00", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The format string gives an explicit sign for both positive and negative values and a bare
    /// "0" for zero. For example, a delta of 25 with current ability 145 gives "+25 vs 145". A
    /// delta of -12 with no current ability gives "-12". A null delta gives the dash.
    /// </summary>
    private static string CaDeltaText(MatchEngineScore score)
        => score.CaDelta is not { } delta
            ? Absent
            : delta.ToString("+0;-0;0", CultureInfo.InvariantCulture) +
              (score.CurrentAbility is { } ca ? $" vs {ca}" : string.Empty);

    /// <summary>
    /// A null delta matches neither relational pattern, so it falls through to the plain colour,
    /// the same as zero.
    /// </summary>
    private static Color CaDeltaColor(MatchEngineScore score) => score.CaDelta switch
    {
        > 0 => ThemeColors.RagGood,
        < 0 => ThemeColors.RagLow,
        _ => ThemeColors.TextPrimary,
    };

    /// <summary>
    /// One decimal with a point in every locale. For example, 98.76 becomes "98.8%".
    /// </summary>
    private static string Percentile(double? value) => value is null
        ? Absent
        : value.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
}
