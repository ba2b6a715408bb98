namespace IxreVia.ViewModels.Players;

/// <summary>Which phase of play a column scores: both together, in or out of possession, or none.</summary>
public enum PlayerColumnPhase
{
    Combined,
    InPossession,
    OutOfPossession,
    Neutral,
}
