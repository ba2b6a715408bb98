using System.Collections.Generic;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// One squad slot, as read from the saved state: which occupants stand on the
/// board, and which monitoring lists it feeds.
/// </summary>
public sealed class SquadPlannerSlotState
{
    /// <summary>
    /// These default to empty rather than null, so a slot read without these keys still yields
    /// non-null text.
    /// </summary>
    public string SlotKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string PositionTypeName { get; set; } = string.Empty;
    public string OutOfPossessionPositionTypeName { get; set; } = string.Empty;

    /// <summary>
    /// The slot's position on the pitch.
    /// </summary>
    public double Left { get; set; }
    public double Top { get; set; }
    /// <summary>
    /// The out-of-possession and combined coordinates are nullable: null means no separate position
    /// was saved. Left and Top instead default to 0.
    /// </summary>
    public double? OutOfPossessionLeft { get; set; }
    public double? OutOfPossessionTop { get; set; }
    public double? CombinedLeft { get; set; }
    public double? CombinedTop { get; set; }
    /// <summary>
    /// Starts empty, so a slot saved without entries yields an empty list rather than null.
    /// </summary>
    public List<SquadPlannerEntryState> Entries { get; set; } = new();

    /// <summary>
    /// The in-possession role key of the slot.
    /// </summary>
    public string? InPossessionRole { get; set; }

    /// <summary>
    /// The out-of-possession role key, <c>null</c> when not set.
    /// </summary>
    public string? OutOfPossessionRole { get; set; }

    /// <summary>
    /// The slot's instruction profile.
    /// </summary>
    public SlotProfileState? Profile { get; set; }

    /// <summary>
    /// The slot's tactic slot number.
    /// </summary>
    public int? TacticSlot { get; set; }

    /// <summary>
    /// The Monitoring intents onto this slot, UNIQUE IDs in the row's own order.
    /// </summary>
    public List<long> NowMonitoring { get; set; } = new();

    /// <summary>
    /// The Loan monitoring intents onto this slot.
    /// </summary>
    public List<long> YouthMonitoring { get; set; } = new();

    /// <summary>Players kept off this slot's suggestions.</summary>
    public List<long> ExcludedIds { get; set; } = new();
}
