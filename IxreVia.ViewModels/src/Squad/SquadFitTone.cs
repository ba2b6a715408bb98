/*
 * Maps a fit score to a tone: 14 and up Good, 11 Mid, 8 High, below 8 Low, and null None.
 */
namespace IxreVia.ViewModels.Squad;

public static class SquadFitTone
{
    public static ScoreTone Of(double? fit) => fit is { } value ? Of(value) : ScoreTone.None;

    public static ScoreTone Of(double fit) =>
        fit >= 14 ? ScoreTone.Good :
        fit >= 11 ? ScoreTone.Mid :
        fit >= 8 ? ScoreTone.High :
        ScoreTone.Low;
}
