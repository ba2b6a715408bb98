namespace IxreVia.ViewModels.Squad;

/// <summary>How a figure on the squad planner is coloured.</summary>
public enum ScoreTone
{
    None,
    Default,
    Primary,
    Good,
    High,
    Mid,
    Low,

    /// <summary>
    /// The floor of a figure's scale: a squad row reads it plain muted, where <see cref="Default"/>
    /// is plain text.
    /// </summary>
    Floor,
}
