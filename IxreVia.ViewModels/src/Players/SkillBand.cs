namespace IxreVia.ViewModels.Players;

/// <summary>A standout-skill percentile's band (<see cref="SkillBands.Of"/>), best first.</summary>
public enum SkillBand
{
    Elite,
    Strong,
    Average,
    Below,
    Poor,
}
