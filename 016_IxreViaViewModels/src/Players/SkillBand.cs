namespace IxreVia.ViewModels.Players;

/// <summary>A standout-skill percentile's band (<see cref="SkillBands.Of"/>), best first.</summary>
public enum SkillBand
{
    Elite,
    Strong,
    Average,
    Below,
    Poor,

    /// <summary>The names the app's chips and grid use for the same bands.</summary>
    Top = Elite,
    Fine = Strong,
    AboveAverage = Average,
    Good = Average,
    SlightlyBelow = Below,
    Low = Poor,
}
