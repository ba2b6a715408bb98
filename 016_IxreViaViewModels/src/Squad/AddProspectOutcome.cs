namespace IxreVia.ViewModels.Squad;

/// <summary>What came of adding a prospect to the plan (<see cref="AddProspectResult"/>).</summary>
public enum AddProspectOutcome
{
    Added,
    AlreadyPlanned,
    AtClub,
    NoRoom,
    Unavailable,

    /// <summary>The names the regen watcher uses.</summary>
    OwnSquad = AtClub,
    NoFullRows = NoRoom,
}
