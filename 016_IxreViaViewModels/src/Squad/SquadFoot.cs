namespace IxreVia.ViewModels.Squad;

/// <summary>The foot a picker asks for (<see cref="SquadScoring.Plays"/>).</summary>
public enum SquadFoot
{
    Either,
    Left,
    Right,

    /// <summary>The names the player picker uses.</summary>
    PreferLeft = Left,
    PreferRight = Right,
}
