namespace IxreVia.ViewModels.Hub;

/// <summary>Where the club stands in one competition this season.</summary>
public enum CompetitionStanding
{
    League,
    Alive,
    Through,
    Out,
    Champions,
}
