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

    /// <summary>The names the app's controls use for the same tones.</summary>
    Normal = None,
    Weak = None,
    Neutral = Default,
    Floor = Default,
    Current = Primary,
    Highlight = Primary,
    AbilityGood = Good,
    AbilityMid = Mid,
    AbilityLow = Low,
}
