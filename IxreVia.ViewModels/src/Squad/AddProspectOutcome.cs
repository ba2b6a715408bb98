namespace IxreVia.ViewModels.Squad;

/// <summary>What came of adding a prospect to the plan (<see cref="AddProspectResult"/>).</summary>
public enum AddProspectOutcome
{
    Added,
    AlreadyPlanned,
    AtClub,
    NoRoom,
    Unavailable,
}
