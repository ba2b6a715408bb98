namespace IxreVia.ViewModels.Squad;

/// <summary>The foot a picker asks for (<see cref="SquadScoring.Plays"/>).</summary>
public enum SquadFoot
{
    Either,
    PreferLeft,
    PreferRight,
}
