using System.Collections.Generic;

namespace IxreVia.ViewModels.Ambitions;

/// <summary>
/// One past season as it's drawn on the trophy wall — plain, already
/// formatted, built in the view-model layer. The hall doesn't format anything.
///
/// The score carries its own <see cref="ScoreState"/> colouring, so none of that
/// belongs in a view, and it keeps the collection unit-testable without a theme resource.
/// </summary>
public sealed record PastSeasonView(
    string Season,
    string Where,
    string Score,
    AmbitionState? ScoreState,
    IReadOnlyList<AmbitionChip> Chips)
{
    /// <summary>
    /// Whether the drawer has anything to show. A season with no ambitions
    /// has nothing to expand into.
    /// </summary>
    public bool HasChips
    {
        get
        {
            // Chips must not be null; an empty list gives no drawer, so the season draws as a flat
            // row.
            return Chips.Count > 0;
        }
    }

    /// <summary>Whether this season has nothing attached to it at all.</summary>
    public bool IsEmpty
    {
        get
        {
            // Always the exact opposite of HasChips.
            return Chips.Count == 0;
        }
    }
}

/// <summary>
/// One selectable option in a picker — the stored value paired with the label
/// a human reads. The combo binds to this rather than to the raw value.
/// </summary>
public sealed record AmbitionOption<T>(string Label, T Value)
{
    /// <inheritdoc />
    public override string ToString()
    {
        // A combo that falls back to ToString shows the label, never the stored value.
        return Label;
    }
}
