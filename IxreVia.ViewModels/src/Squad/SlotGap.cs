namespace IxreVia.ViewModels.Squad;

/// <summary>How a slot's own best compares with the league's best (<see cref="PitchSlotSummary.OursGap"/>).</summary>
public enum SlotGap
{
    Unknown,
    Ahead,
    Close,
    Behind,
}
