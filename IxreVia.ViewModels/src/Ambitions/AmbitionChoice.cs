using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>
/// One selectable card in a choice step, resolved against its gallery
/// so the row renders the author's copy rather than re-hardcoding it.
///
/// <para><see cref="Blurb"/> and <see cref="Icon"/> default empty so choices
/// can be constructed without them.</para>
/// </summary>
public sealed record AmbitionChoice(
    string Key,
    string Label,
    string Group,
    bool IsSelected,
    ICommand SelectCommand,
    string Blurb = "",
    string Icon = "")
{
    /// <summary>
    /// Whether to print the blurb. <see cref="Blurb"/> defaults empty, so the
    /// label stays the whole row — an em-dash with nothing after it is worse than no row.
    /// </summary>
    public bool HasBlurb
    {
        get
        {
            // Only the default or an empty string reads as no blurb; an explicit null throws here.
            return Blurb.Length > 0;
        }
    }

    /// <summary>Whether the choice stakes money rather than another tier.</summary>
    public bool IsMoney
    {
        get
        {
            // The comparison is ordinal and case-sensitive, so "Money" or "money " does not count
            // as money.
            return Icon == "money";
        }
    }

    /// <summary>Whether the choice stakes where the squad comes from.</summary>
    public bool IsSquad
    {
        get
        {
            return Icon == "squad";
        }
    }

    /// <summary>Whether to draw the sigil — the money icon already is one.</summary>
    public bool HasGlyph
    {
        get
        {
            // Only the money icon suppresses the glyph; "squad" and any other non-empty icon still
            // draw one.
            return Icon.Length > 0 && !IsMoney;
        }
    }
}

/// <summary>
/// One named section of a choice step. Grouping lets the step read
/// as separate decisions rather than a single row of pills.
/// </summary>
public sealed record AmbitionChoiceGroup(string Name, IReadOnlyList<AmbitionChoice> Choices);

/// <summary>
/// One pill in the wizard rail. <see cref="GoCommand"/> exists so a player can
/// revisit a finished step — a finished step that can't be revisited is a wall.
/// </summary>
public sealed record AmbitionWizardStep(int Number, string Label, bool IsCurrent, bool IsDone, ICommand GoCommand)
{
    /// <summary>The pill's numeral: the step number while it's open, a tick once it's done.</summary>
    public string Mark
    {
        get
        {
            if (IsDone)
            {
                // Done wins over current: a finished step shows the tick even while it is the open
                // one.
                return "✓";
            }
            return Number.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Whether the pill has been reached — done, or the current step.
    /// </summary>
    public bool IsDoneOrCurrent
    {
        get
        {
            if (!IsDone)
            {
                // A done step counts as reached whatever IsCurrent says.
                return IsCurrent;
            }
            return true;
        }
    }
}
