namespace IxreVia.ViewModels.SeasonReview;

/// <summary>How a figure on the season review is coloured.</summary>
public enum SeasonTone
{
    None,
    Good,
    Mid,
    Poor,
    Up,
    Down,
    Flat,
    Won,
    Drew,
    Lost,
}
