namespace IxreVia.ViewModels.Squad;

/// <summary>What came of making a player a target.</summary>
public enum AddTargetOutcome
{
    Added,
    AlreadyTarget,
    AtClub,
    Unavailable,
}
