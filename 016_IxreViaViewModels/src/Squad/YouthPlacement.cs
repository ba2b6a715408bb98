namespace IxreVia.ViewModels.Squad;

/// <summary>Where a youth prospect plays (<see cref="YouthSummary"/>).</summary>
public enum YouthPlacement
{
    Available,
    Squad,
    FirstTeamOnly,
    Loan,
    NotAtClub,

    /// <summary>The names the holiday page uses.</summary>
    FirstTeam = FirstTeamOnly,
    Away = NotAtClub,
}
