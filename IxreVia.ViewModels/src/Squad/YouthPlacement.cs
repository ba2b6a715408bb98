namespace IxreVia.ViewModels.Squad;

/// <summary>Where a youth prospect plays (<see cref="YouthSummary"/>).</summary>
public enum YouthPlacement
{
    Available,
    Squad,
    FirstTeamOnly,
    Loan,
    NotAtClub,
}
