namespace IxreVia.ViewModels.Squad;

/// <summary>
/// Where an age sits on a player's career curve (<see cref="SquadPeakAges.StageAt"/>). The
/// declaration order is the ranking: a coverage cell takes the highest stage of its players.
/// </summary>
public enum SquadAgeStage
{
    None,
    Decline,
    Development,
    Prime,
    Peak,
}
