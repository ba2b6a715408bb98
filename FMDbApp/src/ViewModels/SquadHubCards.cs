using System.Globalization;
using System.Windows.Input;
using IxreVia.ViewModels.Squad;
using FMDbApp.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FMDbApp.ViewModels;

/// <summary>
/// One pitch slot in the cards, ringed by how well it is covered and placed on the pitch patch.
/// Tapping it opens the rows that describe who holds it, who could, and who is planned for it.
/// </summary>
public sealed record HubPitchSlot : PitchSlotSummary
{
    /// <summary>
    /// Takes every value from the summary; this type adds only display values derived from them.
    /// </summary>
    public HubPitchSlot(PitchSlotSummary summary) : base(summary)
    {
    }

    /// <summary>The ring's colour by what it means now: covered, one decent one, or none.</summary>
    public Color Border => Covered switch
    {
        >= 2 => ThemeColors.Green,
        1 => ThemeColors.Amber,
        _ => ThemeColors.DangerLight,
    };

    /// <summary>The little clock's colour: red when the contract ends within a year (urgency 2), amber otherwise.</summary>
    public Color ClockColor => ContractUrgency == 2
        ? ThemeColors.DangerLight
        : ThemeColors.Amber;

    /// <summary>Where on the patch the slot sits, as fractions of its 80-wide span past a 10 margin, clamped to it, at a fixed 84 by 46 size.</summary>
    public Rect Bounds => new(
        Math.Clamp((Left - 10d) / 80d, 0, 1),
        Math.Clamp((Top - 10d) / 80d, 0, 1),
        84d,
        46d);

    /// <summary>The colour of the OUR line: green for your own producing one, amber for a year or more, red for half a year or under.</summary>
    public Color OursColor => OursGap switch
    {
        SlotGap.Ahead => ThemeColors.Green,
        SlotGap.Close => ThemeColors.Amber,
        SlotGap.Behind => ThemeColors.DangerLight,
        _ => ThemeColors.TextMuted,
    };

    /// <summary>The rows the popover puts on a tapped pitch slot: ours always, the league's best when someone has it, yours planned when there is one, and the projected one, or a note where projection is off.</summary>
    public IReadOnlyList<HubPitchTipRow> TipRows
    {
        get
        {
            // Our best always comes first, even when nobody scored. Where Gap gives text, the rank
            // follows it after a middot; otherwise the rank stands alone, or the note is empty.
            var rows = new List<HubPitchTipRow>
            {
                new(
                    "Our best",
                    OursName ?? "Nobody scored",
                    Figure(Ours),
                    ThemeColors.Green,
                    Gap(Ours) is { Length: > 0 } oursGap ? Join(oursGap, RankText) : RankText ?? string.Empty,
                    OursColor),
            };
            if (LeagueBest is not null)
            {
                // The league row passes no note, so HasNote is false and its null note colour
                // never shows.
                rows.Add(new HubPitchTipRow("League's best", LeagueBestName ?? string.Empty, Figure(LeagueBest), ThemeColors.TextHeading));
            }

            if (Planned is not null)
            {
                // The gap is phrased as what signing would bring; with no gap the row carries no
                // note.
                rows.Add(new HubPitchTipRow("Your targets", PlannedName ?? string.Empty, Figure(Planned), ThemeColors.AccentLight, Gap(Planned) is { Length: > 0 } plannedGap ? plannedGap + " once signed" : string.Empty, ThemeColors.AccentLight));
            }

            // A projected player takes precedence over the off note. With projection on and no
            // projected player, no Projected row appears at all.
            if (Projected is not null)
            {
                rows.Add(new HubPitchTipRow("Projected", ProjectedName ?? string.Empty, Figure(Projected), ThemeColors.Gold, Gap(Projected) is { Length: > 0 } projectedGap ? projectedGap + " once grown" : string.Empty, ThemeColors.Gold));
            }
            else if (!ProjectionOn)
            {
                // This note row has an empty figure and keeps the default empty note, so only its
                // name line shows.
                rows.Add(new HubPitchTipRow("Projected", "Where the slot's youngsters take it, with the pass", string.Empty, ThemeColors.TextMoreMuted));
            }

            // The order is fixed: ours, league, planned, projected. The list is rebuilt on every
            // read of the property.
            return rows;
        }
    }

    /// <summary>Joins two values with a middot; where the second is empty, the first stands on its own.</summary>
    private static string Join(string first, string? second) =>
        second is { Length: > 0 } ? first + " · " + second : first;
}

/// <summary>One figure line, a count and what it counts, or a muted note on its own.</summary>
public sealed record HubFigureLine(string Count, string Text, Color CountColor)
{
    /// <summary>
    /// Note lines are told apart by an empty count. Of formats an int, which is never empty, so its
    /// lines always have one.
    /// </summary>
    public bool HasCount => Count.Length > 0;

    /// <summary>A count-over-text line in the given colour.</summary>
    public static HubFigureLine Of(int count, string text, Color color) =>
        new(count.ToString(CultureInfo.CurrentCulture), text, color);

    /// <summary>A line of note with no figure before it, muted.</summary>
    public static HubFigureLine Note(string text) =>
        new(string.Empty, text, ThemeColors.TextMuted);
}

/// <summary>One row of the pitch-slot popover: a label, a name, a figure, its swatch and an optional note.</summary>
public sealed record HubPitchTipRow(string Label, string Name, string Figure, Color Swatch, string Note = "", Color? NoteColor = null)
{
    /// <summary>
    /// Rows built with an empty note hide the note line.
    /// </summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>The note's text colour where the producer coloured it, the muted colour otherwise.</summary>
    public Color NoteTextColor => NoteColor ?? ThemeColors.TextMuted;
}

/// <summary>One page mark on the strip under the highlights deck, the current page's mark longer and accented.</summary>
public sealed record HubPageDot(int Page, bool IsCurrent, ICommand Show)
{
    public bool IsCurrent { get; init; } = IsCurrent;

    /// <summary>Tapping the dot shows its page.</summary>
    public ICommand Show { get; init; } = Show;

    /// <summary>The accent on the current page's mark, the line colour on the rest.</summary>
    public Color Color => IsCurrent ? ThemeColors.AccentLight : ThemeColors.Line;

    /// <summary>The dot's own width, the current page's mark taking the longer one.</summary>
    public double Width => IsCurrent ? 18 : 7;

    /// <summary>The tip line, the page number.</summary>
    public string Tip => $"Page {Page + 1}";
}
