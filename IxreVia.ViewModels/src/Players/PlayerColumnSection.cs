namespace IxreVia.ViewModels.Players;

/// <summary>The blocks of the column picker, in display order.</summary>
public enum PlayerColumnSection
{
    Identity,
    Attributes,
    Positions,
    Position,
    Internals,
    TacticRole,
    TacticRoleSkill,
    ScoreDetails,
    FigureCoverage,
}
