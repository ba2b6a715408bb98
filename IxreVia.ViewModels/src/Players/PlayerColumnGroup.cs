namespace IxreVia.ViewModels.Players;

/// <summary>The group a roster column belongs to (<see cref="PlayerColumns.GroupName"/>).</summary>
public enum PlayerColumnGroup
{
    Identity,
    Technical,
    SetPieces,
    Mental,
    Physical,
    Goalkeeping,
    Hidden,
    Positions,
    RoleFit,
    RoleScores,
    MatchEngine,
    MatchEngineSkills,
    TacticalFit,
    JoinLikelihood,
    Eligibility,
}
