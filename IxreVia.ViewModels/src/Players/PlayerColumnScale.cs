namespace IxreVia.ViewModels.Players;

/// <summary>The scale a roster column's figure is on, which decides how it is drawn and filtered.</summary>
public enum PlayerColumnScale
{
    Attribute,
    AttributeAverage,
    AttributePercentile,
    Plain,
    Text,
    Boolean,
    Tri,
    Stars,
    Wage,
    Score,
    Score20,
    Score100,
    Score200,
    Percentile,
    RoleFit,
    RolePercentile,
    Familiarity,
    Effective,
    EffectiveCa,
    CaDelta,
    Delta,
    Adjusted,
    Skill,
    SkillBand,
    BandHigh,
}
